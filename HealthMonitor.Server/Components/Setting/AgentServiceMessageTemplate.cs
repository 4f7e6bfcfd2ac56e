/*
 * Holds the fixed titles for the agent service login dialog and the connected and disconnected
 * status dialogs.
 */
namespace HealthMonitor.Server.Components.Setting;
public class AgentServiceMessageTemplate
{
    public const string Login_Title = "MELTALIX Service Login";
    public const string Connected_Title = "MELTALIX Service Connected";
    public const string Disconnected_Title = "MELTALIX Service Disconnected";
}
