using System.Collections.Generic;

namespace GarraNor
{
    /// <summary>
    /// Mails a share link to each address, as the Box engine does.
    /// </summary>
    public class ShareManager
    {
        public void SendEmail(IEnumerable<string> targetEmails, string fromAccount, string link)
        {
            foreach (string email in targetEmails)
                EmailSender.SendMail(email, link, fromAccount);
        }
    }
}
