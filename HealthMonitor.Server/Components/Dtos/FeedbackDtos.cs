/*
 * Holds the state of a MudBlazor alert: its severity, its message, whether it is shown, and an
 * optional link's text and URL.
 */
using MudBlazor;

namespace HealthMonitor.Server.Components.Dtos
{
    public class FeedbackDtos
    {
    }

    public class AlertSnackBar
    {
        public Severity severity { get; set; }
        public string message { get; set; }
        public bool show { get; set; }
        public bool hasLink { get; set; }
        public string linkText { get; set; }
        public string linkUrl { get; set; }
    }
}
