using System.Windows;

namespace GarraNor
{
    /// <summary>
    /// The first-run page: it leads to registration or to sign-in; closing it ends the program.
    /// </summary>
    public partial class ZalneRioStartUp : Window
    {
        public bool dialogResult;
        public bool CreateAccount;

        public ZalneRioStartUp()
        {
            InitializeComponent();
        }

        private void createAccountBtn_Click(object sender, RoutedEventArgs e)
        {
            CreateAccount = true;
            dialogResult = true;
            Close();
        }

        private void signInBtn_Click(object sender, RoutedEventArgs e)
        {
            dialogResult = true;
            Close();
        }
    }
}
