using System.Diagnostics;
using System.Windows;

namespace GarraNor
{
    /// <summary>
    /// Registration of a new ZalneRio user, which happens on the service's web page; the dialog is
    /// true once the user says it is done, and sign-in follows.
    /// </summary>
    public partial class NewRegistrationDialog : Window
    {
        public NewRegistrationDialog()
        {
            InitializeComponent();
        }

        private void signUpBtn_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("http://app.example/webapp/register.aspx");
        }

        private void doneBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
