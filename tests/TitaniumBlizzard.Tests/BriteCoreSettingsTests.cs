using System.IO;
using System.Linq;
using Xunit;

namespace Titanium_Blizzard.Tests
{
    public class BriteCoreSettingsTests : AppDataTest
    {
        [Fact]
        public void GetBatchLabelsInsertsOnlyTheNewLabels()
        {
            StartBriteCore();

            // The first call adds one label, and the second finds none new, so existing types are
            // neither duplicated nor reordered (Billing keeps sort order 10).
            Assert.Equal("Success.  Inserted 1 new batch labels.  Please reconfigure Sorting & Routing of your printer.", config.GetBatchLabels());
            Assert.Equal(10, config.GetDeliverableTypeByName("Billing").SortOrder);
            Assert.Single(config.GetDeliverableTypes(), t => t.Name == "Declaration");
            Assert.Equal("Success. No new batch labels found.", config.GetBatchLabels());
        }

        [Fact]
        public void GetBatchLabelsSaysSoOnAWrongKey()
        {
            StartBriteCore("wrong-key");

            Assert.Equal("Failed to contact BriteCore.", config.GetBatchLabels());
            Assert.Equal(10, config.GetDeliverableTypes().Count);
        }

        [Fact]
        public void SendGridKeyIsFetchedFromBriteCoreAndMailIsSentWithIt()
        {
            StartBriteCore();

            Assert.Equal("SG.stand-in-sendgrid-key", config.GetSendGridCredentials(true).apiKey);
            Assert.Equal("SG.stand-in-sendgrid-key", config.GetSettingValue("SendGridApiKey"));
            // The fetched key can be read by name, yet it is not among the stored settings that
            // GetSettings lists.
            Assert.DoesNotContain(config.GetSettings(), s => s.Key == "SendGridApiKey");

            global::SendGrid.SendGridMessage email = new global::SendGrid.SendGridMessage();
            email.AddTo("printing@company.example");
            email.From = new System.Net.Mail.MailAddress("devops@company.example", "Titanium Blizzard");
            email.Subject = "Print Job Complete";
            email.Text = "Number of Files: 2";
            Assert.True(new SendGrid().Send(email));

            global::SendGrid.SendGridMessage undeliverable = new global::SendGrid.SendGridMessage();
            // Two addresses joined by a semicolon in one string do not make a valid address, so
            // building or sending this message fails and reaches the test as an AggregateException
            // from Send.
            undeliverable.AddTo("printing@company.example;office@company.example");
            undeliverable.From = email.From;
            undeliverable.Subject = "Print Job Partially Complete";
            Assert.Throws<System.AggregateException>(() => new SendGrid().Send(undeliverable));

            // Single proves that only the first message reached the outbox and the failed one left
            // no file.
            string eml = File.ReadAllText(Directory.GetFiles(Path.Combine(appData, "outbox"), "*.eml").Single());
            Assert.Contains("Subject: Print Job Complete", eml);
            Assert.Contains("printing@company.example", eml);
        }
    }
}
