// Stand-in for SendGrid's v6 C# mail library (NuGet serves only 9.x, whose API differs): the members
// Titanium Blizzard's SendGrid.cs calls. Delivering writes the message as an .eml file into the folder
// named by SENDGRID_OUTBOX (a folder under the system temp folder when unset), through System.Net.Mail's
// pickup directory. An empty API key delivers nothing and the task fails, as the service would refuse it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Net.Mime;
using System.Threading.Tasks;

namespace SendGrid
{
    public class SendGridMessage
    {
        private readonly List<string> to = new List<string>();
        private readonly List<string> attachments = new List<string>();

        public MailAddress From { get; set; }
        public string Subject { get; set; }
        public string Text { get; set; }
        public string Html { get; set; }

        public void AddTo(string address)
        {
            to.Add(address);
        }

        public void AddAttachment(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Attachment not found.", path);
            }
            attachments.Add(path);
        }

        internal MailMessage ToMailMessage()
        {
            MailMessage mail = new MailMessage { From = From, Subject = Subject };
            foreach (string address in to)
            {
                mail.To.Add(address);
            }
            if (Text != null)
            {
                mail.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(Text, null, MediaTypeNames.Text.Plain));
            }
            if (Html != null)
            {
                mail.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(Html, null, MediaTypeNames.Text.Html));
            }
            foreach (string path in attachments)
            {
                mail.Attachments.Add(new Attachment(path));
            }
            return mail;
        }
    }

    public class Web
    {
        private readonly string apiKey;

        public Web(string apiKey)
        {
            this.apiKey = apiKey;
        }

        public Task DeliverAsync(SendGridMessage message)
        {
            if (String.IsNullOrEmpty(apiKey))
            {
                return Task.FromException(new UnauthorizedAccessException("SendGrid refused the message: no API key."));
            }
            string outbox = Environment.GetEnvironmentVariable("SENDGRID_OUTBOX");
            if (String.IsNullOrEmpty(outbox))
            {
                outbox = Path.Combine(Path.GetTempPath(), "sendgrid-outbox");
            }
            Directory.CreateDirectory(outbox);
            try
            {
                using (MailMessage mail = message.ToMailMessage())
                using (SmtpClient client = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = outbox })
                {
                    client.Send(mail);
                }
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                return Task.FromException(e);
            }
        }
    }
}
