/*
 * Records the user's upgrade choice: the upgrade button sets the flag true, hands a login page
 * address to Process.Start and closes the window, while cancel sets it false and closes. The flag
 * stays false until either button is clicked.
 */
using System.Windows;

namespace GarraNor
{
    /// <summary>
    /// Interaction logic for UpgradePopUp.xaml
    /// </summary>
    public partial class UpgradePopUp : Window
    {
        public bool upgradeValue;
        public UpgradePopUp()
        {
            InitializeComponent();
        }

        public bool getUpgradeValue
        {
            get { return upgradeValue; }
            set { upgradeValue = value; }
        }

        private void btnUpgrade_Click(object sender, RoutedEventArgs e)
        {
            upgradeValue = true;
            System.Diagnostics.Process.Start("http://app.example/webapp/login.aspx");
            Close();
            
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            upgradeValue = false;
            Close();
        }

        /// <summary>
        /// Puts the caller's text into the message label, replacing whatever it showed before.
        /// </summary>
        public void messageFromAPI(string message)
        {
            lblMessage.Content = message;
        }
    }
}
