using System.Globalization;
using System.Text.RegularExpressions;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.Data.Dto;

namespace Meltalix.Shared.ServiceAPILib.Util;

/// <summary>
/// Rules over VSS tree nodes: node kinds by UID, display names, recording modes and volume use.
/// </summary>
public static class VSSHelper
{
    /// <summary>
    /// Servers sit at the top of their path; a camera's UID carries its server's UID before a
    /// "/" ("srv/cam_1").
    /// </summary>
    public static bool CheckModelNameIsServerByUID(string nodeUID)
    {
        return !string.IsNullOrEmpty(nodeUID) && !nodeUID.Contains('/');
    }

    /// <summary>
    /// Servers report recording modes from version 2 on; an unreadable version has none.
    /// </summary>
    public static bool CheckVSSHasRecordingMode(string version)
    {
        var match = Regex.Match(version ?? "", @"\d+(\.\d+)*");
        return match.Success && Version.TryParse(match.Value.Contains('.') ? match.Value : match.Value + ".0", out var v)
            && v.Major >= 2;
    }

    public static string GetBrandDisplayName(string brand)
    {
        return brand switch
        {
            VSSDefine.BRAND_MELTALIX => VSSDefine.BRAND_DISPLAY_MELTALIX,
            VSSDefine.BRAND_ONVIF => VSSDefine.BRAND_DISPLAY_ONVIF,
            VSSDefine.BRAND_RTSP => VSSDefine.BRAND_DISPLAY_RTSP,
            _ => brand
        };
    }

    public static string GetRecordingDisplayName(string isRecording)
    {
        return string.Equals(isRecording, DataDef.TRUE, StringComparison.OrdinalIgnoreCase)
            ? DataDef.Recording_Yes : DataDef.Recording_No;
    }

    public static string GetDisplayReocrdingMode(List<RecordingMode> recordingModes)
    {
        var modes = (recordingModes ?? new List<RecordingMode>())
            .Select(x => x.recordingMode).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
        return modes.Any() ? string.Join(", ", modes) : VSSDefine.RECORDING_MODE_NONE;
    }

    /// <summary>
    /// Space strings are a number with an optional unit ("120.5 GB"); 0 when either is unreadable.
    /// </summary>
    public static double calculateUsedPercentage(VolumeList volume)
    {
        var total = ParseSize(volume?.totalSpace);
        var remaining = ParseSize(volume?.remainingSpace);
        if (total <= 0 || remaining < 0)
        {
            return 0;
        }
        return Math.Round((total - remaining) / total * 100, 2);
    }

    public static string getCameraModelNameToDeviceType(string model)
    {
        model ??= "";
        if (model.StartsWith("FE") || model.StartsWith("SF") || model.StartsWith("CC"))
            return DeviceTypeDefine.FishEye;
        if (model.StartsWith("SD") || model.StartsWith("PD") || model.StartsWith("PT") || model.StartsWith("PZ"))
            return DeviceTypeDefine.Ptz;
        return DeviceTypeDefine.Camera;
    }

    private static double ParseSize(string size)
    {
        var match = Regex.Match(size ?? "", @"^\s*([\d.]+)\s*([KMGTP]?)i?B?\s*$", RegexOptions.IgnoreCase);
        if (!match.Success || !double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            return -1;
        }
        var power = "KMGTP".IndexOf(match.Groups[2].Value.ToUpperInvariant(), StringComparison.Ordinal) + 1;
        return match.Groups[2].Value == "" ? value : value * Math.Pow(1024, power);
    }
}
