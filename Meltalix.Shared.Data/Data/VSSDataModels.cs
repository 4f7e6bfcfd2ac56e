/*
 * Plain data for reaching a VSS service (address, port, optional credentials), status text
 * constants for device-manager connection, authorization and actions, and enums for device online
 * state and device type.
 */
using Meltalix.Shared.Data.Dto;

namespace Meltalix.Shared.Data.Data
{
    /// <summary>
    /// 服务地址信息
    /// </summary>
    public class VSSServer
    {
        /// <summary>
        /// IP
        /// </summary>
        public string ip { get; set; }
        public int port { get; set; }
        public string? account { get; set; }
        public string? password { get; set; }
    }

    public static class DMStatusDefine
    {
        /// <summary>
        /// Statuses are display strings with spaces and mixed case, so an equality check against
        /// them is case- and space-sensitive.
        /// </summary>
        public const string Connect_Status_Unreachable = "Unreachable";
        public const string Auth_Status_Authorized = "Authorized";
        public const string Auth_Status_AccessDenied = "Access Denied";
        public const string Auth_Status_InvalidPassword = "Invalid Password";
        public const string Auth_Status_AccountBlocked = "Account Blocked";
        public const string Auth_Status_SetPassword = "Set Password";

        public const string Action_Stauts_Standby = "Standby";
    }

    // VSS Device 在线状态
    public enum VSSDeviceStatus
    {
        // 在线
        Connected = 1,
        // 离线
        Disconnected = 2,
        // 删除
        Removed = 3,
    }

    public enum VSSDeviceType
    {
        // VSS服务
        Server = 1,
        // 设备
        Cameras = 2,
        /// <summary>
        /// Camera and Device are aliases sharing value 2 with Cameras.
        /// </summary>
        Camera = Cameras,
        Device = Cameras,
    }
}
