/*
 * Carries the three address fields that updateSMTPSetting copies onto the stored notification
 * setting.
 */
namespace HealthMonitor.LocalStorage.Models
{
    public class SMTPSetting
    {
        public string Sender { get; set; }
        public string Recipient { get; set; }
        public string CCRecipient { get; set; }
    }
}
