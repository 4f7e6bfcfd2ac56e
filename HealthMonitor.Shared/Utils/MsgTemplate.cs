
/*
 * Holds fixed text and settings for the monitoring UI: dialog and notification messages, button
 * captions, grid page-size choices and page titles. The classes hold only constants and one static
 * array and have no methods, so callers read the values directly. Strings with numbered
 * placeholders such as {0} are filled in by the caller, for example with string.Format.
 */
namespace HealthMonitor.Shared.Utils
{
    public class MsgTemplate
    {
        public const string FindSwitch_Desc = "The specified NVR will continuously emit a buzzer sound 15 times.";
        public const string FindSwitch_Success = "The switch LED will all lighten up and flicker for 15 seconds.";
        public const string RebootVSSDevice_NotFound = "Cannot find any PoE switch device to reboot.";
        /// <summary>
        /// {0} takes the device text; formatting with "3" gives "Are you want to reboot 3 device
        /// remotely ?".
        /// </summary>
        public const string Notify_Reboot_Device = "Are you want to reboot {0} device remotely ?";
        public const string Notify_Reboot_Device_Success = "Reboot ";
        /// <summary>
        /// {0} and {1} are joined by a space, so "switch" and "A1" give "remove this switch A1 ?";
        /// the success message takes the same two values.
        /// </summary>
        public const string Notify_Delete = "Are you sure you want to remove this {0} {1} ?";
        public const string Notify_Delete_Success = "{0} {1} delete success";

        /// <summary>
        /// These report messages contain &lt;br /&gt; line breaks, so they need a view that renders
        /// markup; {0} receives the report location.
        /// </summary>
        public const string Notify_Export_Report_Success =
            "Report successfully generated at:<br />{0}";
        public const string Notify_Export_Report_Success_AlertMail =
           "<p>The report has been successfully created and saved to the following location:<br />{0}<br /><br /><p>Would you like to receive reports through the SMTP server?</p>";
        public const string Notify_Export_Report_Success_AlertMail_Oold =
          "Report successfully generated at:<br />{0}<br />Would you like to receive reports through the SMTP server?";
        public const string Notify_Export_Report_Fail = "Report failed!";
        public const string Notify_Export_Report_Data_Empty = "No data available to generate the report";
        public const string Notify_Search_Report_Device_Empty = "Please select a device to search for the report";
        public const string Notify_Search_Input_Empty = "Please select a {0} to search for the report";

        public const string Notify_Find_My_NVR_Success = "Authentication successful. The NVR will buzz 15 times.";
        public const string Notify_Find_My_NVR_Fail = "Authentication failed. Please check your username and password and try again.";

    }

    public class ButtonActionTemplate
    {
        public const string Delete = "DELETE";

        public const string Cancel = "CANCEL";

        public const string Confirm_Reboot = "Yes, Restart";
    }

    public class PageGridConfig
    {
        /// <summary>
        /// A static, writable array, so any change made to it at run time is seen by every reader.
        /// </summary>
        public static int[] pageSizeOptions = new int[] { 50, 100 };
    }

    public class PageDefine
    {
        public const string Overview = "Overview";
        public const string Notification = "Notification";
        public const string PoESwitch = "PoE Switch List";
        public const string Report = "Report";
    }
}
