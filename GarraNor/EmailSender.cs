using System.Configuration;
using System.Net.Mail;

namespace GarraNor
{
    /// <summary>
    /// Mails a shared link, through the SMTP server the SmtpHost and SmtpPort settings name, from
    /// the SmtpFrom address.
    /// </summary>
    public static class EmailSender
    {
        public static void SendMail(string toEmail, string sharedLink, string senderAccountName)
        {
            using (SmtpClient client = new SmtpClient(ConfigurationManager.AppSettings["SmtpHost"], int.Parse(ConfigurationManager.AppSettings["SmtpPort"])))
            {
                client.Send(new MailMessage(ConfigurationManager.AppSettings["SmtpFrom"], toEmail,
                    senderAccountName + " shared a file with you",
                    senderAccountName + " shared a file with you on Box: " + sharedLink));
            }
        }
    }
}
