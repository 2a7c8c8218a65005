using System.Collections.Generic;
using System.Windows;

namespace GarraNor
{
    /// <summary>
    /// Lists the errors of the last sync runs.
    /// </summary>
    public partial class ErrorWindow : Window
    {
        public ErrorWindow(List<SyncError> errors)
        {
            InitializeComponent();
            errorListView.ItemsSource = errors;
        }
    }
}
