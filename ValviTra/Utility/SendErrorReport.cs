/*
 * Emails an exception's message through an SMTP server using a fixed sender and recipient. Any
 * send failure is written to the console instead of being thrown.
 */
using System;
using System.Net;
using System.Net.Mail;

namespace ValviTra.Utility
{
    public static class SendErrorReport
    {
        public static void Send(Exception e)
        {
            var account = "error-reports@mail.example";
            // The subject embeds the local DateTime.Now, formatted by the current culture.
            var subject = string.Format("Error Report {0}", DateTime.Now);
            var message = "Your server encountered the following error: \n\r " + e.Message;

            var mailMessage = new MailMessage(account, "error-reports@mail.example", subject, message);

            var smtpClient = new SmtpClient("smtp.gmail.com", 587);
            // On port 587, setting EnableSsl upgrades the connection with STARTTLS before
            // authentication.
            smtpClient.EnableSsl = true;
            smtpClient.UseDefaultCredentials = false;
            smtpClient.Credentials = new NetworkCredential(account, "<smtp-password>");

            try
            {
                smtpClient.Send(mailMessage);
            }
            catch (Exception ex)
            {
                Console.Write(ex.Message);
            }
            finally
            {
                // Both objects are disposed whether or not sending succeeded.
                mailMessage.Dispose();
                smtpClient.Dispose();
            }
        }
    }
}
