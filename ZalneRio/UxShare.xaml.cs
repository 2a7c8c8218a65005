using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GarraNor
{
    /// <summary>
    /// Asks for the recipients, their role, who may open the link and a message. The window reads
    /// them after a true result; the share pages of an account share on the engine themselves.
    /// </summary>
    public partial class UxShare : Window
    {
        public IEnumerable<ShareUser> shareUsers;
        public IEnumerable<string> targetEmails;
        public string SharedOption;
        public string msgToSend;

        public UxShare()
        {
            InitializeComponent();
        }

        private void shareBtn_Click(object sender, RoutedEventArgs e)
        {
            targetEmails = recipientsTBox.Text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            ShareUser.RoleValue role = (ShareUser.RoleValue)Enum.Parse(typeof(ShareUser.RoleValue), (string)((ComboBoxItem)roleCBox.SelectedItem).Tag);
            shareUsers = targetEmails.Select(email => new ShareUser(email, role, ShareUser.ScopeType.User)).ToList();
            SharedOption = (string)((ComboBoxItem)accessCBox.SelectedItem).Tag;
            msgToSend = messageTBox.Text;
            if (!targetEmails.Any())
            {
                errorText.Text = "Enter at least one e-mail address.";
                return;
            }
            if (Share())
                DialogResult = true;
            else
                errorText.Text = Properties.Resources.failedToShare;
        }

        /// <summary>
        /// Shares with what the user entered; true when it worked.
        /// </summary>
        protected virtual bool Share()
        {
            return true;
        }
    }

    /// <summary>
    /// Shares a Google folder with the recipients.
    /// </summary>
    public class GoogleDocsSharePage : UxShare
    {
        private readonly SyncFolder folder;
        private readonly GoogleSyncEngine engine;

        public GoogleDocsSharePage(SyncFolder folder, GoogleSyncEngine engine)
        {
            this.folder = folder;
            this.engine = engine;
        }

        protected override bool Share()
        {
            try
            {
                engine.ShareWith(shareUsers, ((GoogleDocsSyncFolder)folder).ResourceId);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Shares a Box item with the recipients, by a mailed link.
    /// </summary>
    public class BoxNetSharePage : UxShare
    {
        private readonly SyncFolder folder;
        private readonly BoxNetSyncEngine engine;
        private readonly bool isFolder;

        public BoxNetSharePage(SyncFolder folder, BoxNetSyncEngine engine, bool isFolder)
        {
            this.folder = folder;
            this.engine = engine;
            this.isFolder = isFolder;
        }

        protected override bool Share()
        {
            return engine.ShareWith(shareUsers, ((BoxNetSyncFolder)folder).Id, SharedOption, msgToSend, isFolder);
        }
    }
}
