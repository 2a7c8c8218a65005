using System.Windows;
using GarraNor.Properties;
using UserManagementAPI;

namespace GarraNor
{
    /// <summary>
    /// The sign-in gate before the window shows: the user-management service checks the e-mail
    /// and password, and a signed-in user is saved in the settings.
    /// </summary>
    public partial class Login : Window
    {
        public bool dialogresult;

        public Login()
        {
            InitializeComponent();
            emailTBox.Text = Settings.Default.email;
        }

        private void signInBtn_Click(object sender, RoutedEventArgs e)
        {
            ResultInfo result = new Admin().CheckIsAuthorizedUser(emailTBox.Text.Trim(), passwordBox.Password, (int)DeviceType.DeskTop, ZalneRioUtility.UniqueMachineId);
            if (!result.IsSucess)
            {
                errorText.Text = result.Message;
                return;
            }
            Settings.Default.email = emailTBox.Text.Trim();
            Settings.Default.FirstName = Settings.Default.email.Split('@')[0];
            Settings.Default.Save();
            dialogresult = true;
            Close();
        }
    }
}
