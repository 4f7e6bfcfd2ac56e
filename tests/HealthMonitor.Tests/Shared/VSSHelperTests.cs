/*
 * Checks VSSHelper's pure conversions from UIDs, brands, recording flags, disk sizes, recording
 * mode lists, model names and version strings to display values. It also checks AuthHelper's two
 * decoders against known plain texts.
 */
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.ServiceAPILib.Util;

namespace HealthMonitor.Tests.Shared;

public class VSSHelperTests
{
    [Fact]
    public void ServerByUid_BrandAndRecordingNames_UsedPercentage()
    {
        // A bare UID counts as a server. One with a slash (server/camera) or an empty one does
        // not.
        Assert.True(VSSHelper.CheckModelNameIsServerByUID("SRV01"));
        Assert.False(VSSHelper.CheckModelNameIsServerByUID("SRV01/CAM_1"));
        Assert.False(VSSHelper.CheckModelNameIsServerByUID(""));

        Assert.Equal("MELTALIX", VSSHelper.GetBrandDisplayName(VSSDefine.BRAND_MELTALIX));
        // ONVI maps to ONVIF, while an unknown brand passes through unchanged.
        Assert.Equal("ONVIF", VSSHelper.GetBrandDisplayName("ONVI"));
        Assert.Equal("OTHER", VSSHelper.GetBrandDisplayName("OTHER"));

        Assert.Equal("Yes", VSSHelper.GetRecordingDisplayName("true"));
        Assert.Equal("No", VSSHelper.GetRecordingDisplayName("false"));
        // Only "true" gives Yes; "false" and null both give No.
        Assert.Equal("No", VSSHelper.GetRecordingDisplayName(null));

        // 1 TB counts as 1024 GB, so used space is 1024 - 256 = 768 GB, and 768 / 1024 = 75
        // percent. A zero total or an unreadable size gives 0 rather than an error.
        Assert.Equal(75, VSSHelper.calculateUsedPercentage(new VolumeList { totalSpace = "1 TB", remainingSpace = "256 GB" }));
        Assert.Equal(0, VSSHelper.calculateUsedPercentage(new VolumeList { totalSpace = "0 GB", remainingSpace = "0 GB" }));
        Assert.Equal(0, VSSHelper.calculateUsedPercentage(new VolumeList { totalSpace = "n/a", remainingSpace = "1 GB" }));
    }

    [Fact]
    public void RecordingModesAndCameraTypes()
    {
        // Duplicate modes are dropped and first-seen order is kept, joined by a comma and space.
        // An empty list gives "None".
        Assert.Equal("CONTINUOUS, EVENT", VSSHelper.GetDisplayReocrdingMode(new List<RecordingMode>
        {
            new() { recordingMode = "CONTINUOUS" }, new() { recordingMode = "EVENT" }, new() { recordingMode = "CONTINUOUS" }
        }));
        Assert.Equal("None", VSSHelper.GetDisplayReocrdingMode(new List<RecordingMode>()));
        Assert.Equal("FISH_EYE", VSSHelper.getCameraModelNameToDeviceType("FE9180-H"));
        Assert.Equal("PTZ", VSSHelper.getCameraModelNameToDeviceType("SD9364-EHL"));
        Assert.Equal("CAMERA", VSSHelper.getCameraModelNameToDeviceType("IB9387"));
        Assert.True(VSSHelper.CheckVSSHasRecordingMode("2.1.0.12"));
        Assert.False(VSSHelper.CheckVSSHasRecordingMode("1.9.3"));
        Assert.False(VSSHelper.CheckVSSHasRecordingMode(null));
    }

    [Fact]
    public void AuthHelper_DecodesHexAndTicket()
    {
        Assert.Equal("p@ss", AuthHelper.FromHexString("70407373"));
        // A ticket made as the README says: AES-256-CBC, zero IV, of "admin123".
        Assert.Equal("admin123", AuthHelper.AesDecrypt("4EGE0ap/JGv41ug+2OXeUQ=="));
    }
}
