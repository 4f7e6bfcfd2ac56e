/*
 * Shared string constants: a default rule group name, shape type names, and device type codes. Two
 * static lists group the device types into cameras and servers so callers can test membership with
 * Contains.
 */
using System.Numerics;
using CsvHelper.Configuration.Attributes;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using DisplayAttribute = System.ComponentModel.DataAnnotations.DisplayAttribute;


namespace Meltalix.Shared.Data.Dto
{
    public class SceneSearchDtos
    {


    }
    public class SceneSearchRuleDefine
    {

        public const string defaultRuleGroupName = "Rule";
    }
    public class FabricCfg
    {
        public const string Polygon = "polygon";
        public const string Circle = "circle";
        public const string Line = "line";
        public const string Polyline = "polyline";
    }
    public class SharedDefine
    {

    }
    public static class DeviceTypeDefine
    {
        public const string Camera = "CAMERA";
        public const string FishEye = "FISH_EYE";
        public const string LinuxNvr = "LINUX_NVR";
        public const string Ptz = "PTZ";
        public const string Vss = "VSS";
        public const string WindowsNvr = "WINDOWS_NVR";
        public const string DeviceManager = "DEVICEMANAGER";

        /// <summary>
        /// Camera, FishEye and Ptz count as cameras. These lists are public mutable static fields
        /// shared across the process, so any Add or Remove changes membership checks for every
        /// caller.
        /// </summary>
        public static List<string> CameraList = new List<string>
        {
            Camera, FishEye, Ptz
        };

        public static List<string> ServerList = new List<string>
        {
            LinuxNvr, Vss, WindowsNvr, DeviceManager
        };

    }
}
