/*
 * Code-behind for a resource dictionary that holds a custom window template, whose title-bar
 * buttons act on the window the template is applied to. Each button handler finds that window
 * through the sender's TemplatedParent. GetWindow is the checked way to find it and shows a
 * message box when it cannot. The help and features buttons hand a string from the project
 * resources to Process.Start.
 */
using System.Windows;


namespace GarraNor.ResourceDictionaries
{
    public partial class CustomWindowTemplate : ResourceDictionary
    {
        public CustomWindowTemplate()
        {
            // Loads the dictionary's XAML, which connects the handlers below to the template's
            // buttons.
            InitializeComponent();
        }


        private void HelpBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(Properties.Resources.helpUrl);
        }

        private void MinBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // GetWindow has already shown a message when it returns null, so the check only skips
            // the action.
            Window window = this.GetWindow(sender);
            if (window != null)
                window.WindowState = System.Windows.WindowState.Minimized;
        }

        private void MaxBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Window window = this.GetWindow(sender);
            if (window != null)
            {
                // Any state other than Normal, including Minimized, goes back to Normal.
                if (window.WindowState == System.Windows.WindowState.Normal)
                    window.WindowState = System.Windows.WindowState.Maximized;
                else
                    window.WindowState = System.Windows.WindowState.Normal;
            }
        }

        private void CloseBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            //hide the the main window instead of closing it.
            Window window = (Window)((FrameworkElement)sender).TemplatedParent;
            // This direct cast expects the button to sit inside a template applied to a Window.
            window.Hide();

        }

        private void ZalneRio_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(Properties.Resources.ZalneRioFeatures);
        }
       
        private Window GetWindow(object sender)
        {
            //find the templated parent window
            FrameworkElement senderFE = sender as FrameworkElement;
            if (senderFE == null)
            {
                System.Windows.MessageBox.Show("Not able to find sender here");
                return null;
            }
            Window window = senderFE.TemplatedParent as Window;
            if (window == null)
            {
                System.Windows.MessageBox.Show("Not able to find parent window");
                return null;
            }

            return window;

        }

        private void Logout_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Window window = (Window)((FrameworkElement)sender).TemplatedParent;
            window.Close();
        }
        private void SettingBtn_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Marking every key as handled stops keyboard input from reaching the settings button.
            e.Handled = true;
        }

    }
}
