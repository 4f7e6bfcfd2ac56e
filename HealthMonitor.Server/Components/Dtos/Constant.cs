/*
 * Holds fixed user-facing text for the service connection dialogs. This covers input placeholders,
 * titles, apply results, permission alerts, confirmation prompts, login error messages and the
 * sign-up address in three forms. All members are compile-time constants, so consuming code embeds
 * the values when it is built.
 */
namespace HealthMonitor.Server.Components.Dtos
{
    public static class InputPlaceHolder
    {
        public const string Email_PlaceHolder = "Enter your email";
        public const string Password_PlaceHolder = "Enter your password";
        public const string Service_Select_PlaceHolder = "Select MELTALIX service";
        public const string Organization_Select_PlaceHolder = "Select a customer";
        public const string Site_Select_PlaceHolder = "Select a site";
    }

    public static class ServiceDialogTemplate
    {
        // page description
        public const string OrganizationSite_SubTitle = "Choose a location to synchronize devices";
        public const string Login_SubTitle = "Choose a MELTALIX service to connect to";
        public const string Login_Title = "MELTALIX Service Management";

        // api response message
        public const string Appiled_Sucess = "Applied successfully";
        public const string Appiled_Fail = "Failed to apply";

        // No permission
        public const string OrganizationSite_No_RemoteAccess_Alert = "One or more customers do not have permission.";

        // description
        public const string ServiceConnected_Desc = "The devices managed by this VSS are synced with the MELTALIX service. Disconnecting will stop synchronization, requiring re-setup to restore it.";
        public const string RemoteAccess_Desc = "Granting technical support personnel remote access to the devices for viewing device status, performing maintenance, and troubleshooting.";

        // message title
        public const string ServiceConnected_Msg_Title = "Are you sure you want to disconnect from this service?";
        public const string ServiceConnected_Msg_Desc = "Disconnecting will stop the synchronization of all devices managed by this VSS. You will need to set up the connection again to restore synchronization.";

        // message title
        public const string RemoteAccess_Msg_Title = "Are you sure you want to disable remote access?";
        /// <summary>
        /// The remote-access counterpart of OrganizationSite_No_RemoteAccess_Alert, naming the
        /// remote access permission explicitly.
        /// </summary>
        public const string RemoveAccess_OrganizationSite_No_RemoteAccess_Alert = "One or more customers do not have remote access permission.";


        // error message
        public const string Login_Error_VPP_UserNotFound = "User does not exist. Become a Partner via MELTALIX Premium Partner Portal.";
        public const string Login_Error_VPP_IncorrectPassword = "Incorrect email or password. Check account information via MELTALIX Premium Partner Portal.";
        public const string Login_Error_VPP_ResetPassword = "Invalid password: Password reset required.\u00A0 Check account information via MELTALIX Premium Partner Portal.";
        public const string Login_Error_VPP_PasswordExpired = "Invalid password: Password expired.\u00A0 Check account information via MELTALIX Premium Partner Portal.";
        public const string Login_Error_VPP_NoOrg = "No customer exist. Create a customer first.";
        public const string Login_Error_Network = "Unable to connect to this service. Check connection information, then retry.";

        // service login 
        public const string Become_A_Partner_Link_Edge = "microsoft-edge:https://www.partner-portal.example/partner/form";
        public const string Become_A_Partner_Link = "https://www.partner-portal.example/partner/form";
        /// <summary>
        /// This is an inline onclick attribute, not a URL. It opens the same address in a new 520
        /// by 570 window with location bar, scrollbars and status bar, and it must be inserted as
        /// raw markup.
        /// </summary>
        public const string Become_A_Partner_Link_Click = "onclick=\"window.open('https://www.partner-portal.example/partner/form', '_blank', 'location=yes,height=570,width=520,scrollbars=yes,status=yes');\"";
    }
}
