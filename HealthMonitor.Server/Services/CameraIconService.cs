/*
 * Chooses the SVG markup and MudBlazor color used to show a VSS device. GetIcon first asks
 * VSSHelper whether the device's nodeUID marks it as a server and, if so, returns a fixed server
 * icon. Otherwise GetCameraIcon picks an icon from the connection state, the recording state and a
 * camera type that GetCameraType derives from the model prefix. Disconnected cameras are sent to
 * GetDisconnectedCameraIcon, which ignores recording. GetColor reads only the connected flag, and
 * the class keeps no state, so its methods can be called in any order.
 */
using MudBlazor;
using Meltalix.Shared.ServiceAPILib.Util;
using VSSDevice = Meltalix.Shared.Data.Data.VSSDevice;



namespace HealthMonitor.Server.Services;



/// <summary>
///     Service for managing camera icons and their status representation
/// </summary>
public class CameraIconService : ICameraIconService
{

    /// <summary>
    /// Returns raw SVG text. The server branch depends only on
    /// VSSHelper.CheckModelNameIsServerByUID applied to nodeUID, so a device that passes it gets
    /// the same icon whether it is connected or recording. Every other device falls through to the
    /// camera path.
    /// </summary>
    public string GetIcon(VSSDevice device)
    {
        if (VSSHelper.CheckModelNameIsServerByUID(device.nodeUID))
        {
            // Unlike the camera icons, this markup sets no fill attribute on its paths.
            return @"
<svg width=""24"" height=""24"" viewBox=""0 0 48 48"" 
    xmlns=""http://www.w3.org/2000/svg"">
    <path d=""M19.8682 10H8V13H21.4341L19.8682 10Z""  />
    <path d=""M8 16V38H40V16H23H8Z"" />
</svg>


";
        }

        // Connection, recording and model are only looked at from here on.
        return GetCameraIcon(device);
    }

    /// <summary>
    /// The color depends only on device.connected: disconnected maps to Color.Surface and connected
    /// to Color.Info. There is no server check here, so a server device is colored by the same rule
    /// as a camera.
    /// </summary>
    public Color GetColor(VSSDevice device)
    {
        if (!device.connected)
        {
            return Color.Surface;


        }
        return Color.Info;
    }

    /// <summary>
    ///     Gets the appropriate icon for a camera based on its type and status
    /// </summary>
    /// <param name="device">Device information</param>
    /// <returns>SVG icon markup</returns>
    private string GetCameraIcon(VSSDevice device)
    {
        // The disconnected case is settled before recording is read. A camera reported as
        // recording but not connected still gets the plain disconnected icon for its type.
        if (!device.connected)
            return GetDisconnectedCameraIcon(device);

        // isRecording is a string, and any non-empty value other than exactly "false" counts as
        // recording. The comparison is case-sensitive: "true" and "1" give true, "False" also
        // gives true, and null or "" give false.
        var isRecording = !string.IsNullOrEmpty(device.isRecording) && device.isRecording != "false";
        var cameraType = GetCameraType(device);

        // Switch arms are tried top to bottom, so each "when isRecording" arm must stay above the
        // unguarded arm for the same type. The recording variants add an extra red-filled circle
        // or path to the normal markup. The discard arms handle CameraType.Default and any other
        // value GetCameraType returns.
        return cameraType switch
        {
            CameraType.Fisheye when isRecording => @"
<svg width=""24"" height=""24"" viewBox=""0 0 48 48"" fill=""none""
    xmlns=""http://www.w3.org/2000/svg"">
    <path fill-rule=""evenodd"" clip-rule=""evenodd"" d=""M13.4504 24.0501C13.4504 27.4501 16.2504 30.1501 19.5504 30.1501C22.9504 30.1501 25.6504 27.5501 25.6504 24.1501C25.6504 20.7501 22.8504 18.0501 19.5504 18.0501C16.3504 18.0501 13.7504 20.5501 13.4504 23.8501V23.9501V24.0501ZM6.65039 24.0501C8.35039 18.4501 13.4504 14.4501 19.4504 14.4501C25.4504 14.4501 30.3504 18.5501 32.2504 24.0501C30.5504 29.6501 25.4504 33.6501 19.4504 33.6501C13.4504 33.6501 8.35039 29.6501 6.65039 24.0501ZM37.7506 24.05C38.2506 21.15 38.8506 18.15 40.1506 15.75C37.0506 17.65 34.2506 20.45 33.0506 24.05C34.1506 27.75 37.9506 30.75 41.4506 32.35C39.8506 30.05 38.7506 27.15 37.7506 24.05ZM19.5504 20.9499C17.9504 20.9499 16.6504 22.2499 16.4504 24.0499C16.4504 25.7499 17.9504 27.1499 19.5504 27.1499C21.2504 27.1499 22.6504 25.6499 22.6504 24.0499C22.6504 22.3499 21.1504 20.9499 19.5504 20.9499Z"" fill=""white"" />
    <path fill-rule=""evenodd"" clip-rule=""evenodd"" d=""M12.0508 29.05C15.9168 29.05 19.0508 32.184 19.0508 36.05C19.0508 39.916 15.9168 43.05 12.0508 43.05C8.18478 43.05 5.05078 39.916 5.05078 36.05C5.05078 32.184 8.18478 29.05 12.0508 29.05Z"" fill=""#FF4D4D"" />
</svg>
",
            CameraType.Fisheye => @"
<svg width=""24"" height=""24"" viewBox=""0 0 48 48"" fill=""none""
    xmlns=""http://www.w3.org/2000/svg"">
    <path fill-rule=""evenodd"" clip-rule=""evenodd"" d=""M37.7178 24.05C38.2508 21.117 38.7838 18.183 40.1168 15.783C37.0508 17.65 34.2508 20.45 33.0508 24.05C34.1168 27.783 37.9848 30.717 41.4508 32.317C39.8508 30.05 38.7838 27.116 37.7178 24.05Z"" fill=""white"" />
    <path fill-rule=""evenodd"" clip-rule=""evenodd"" d=""M19.5836 20.9836C17.9836 20.9836 16.6506 22.3166 16.5176 24.0496C16.5176 25.7836 17.9836 27.1166 19.5836 27.1166C21.3166 27.1166 22.6506 25.6496 22.6506 24.0496C22.6506 22.3166 21.1836 20.9836 19.5836 20.9836Z"" fill=""white"" />
    <path fill-rule=""evenodd"" clip-rule=""evenodd"" d=""M19.5834 30.1164C16.2384 30.1164 13.5174 27.3954 13.5174 24.0504V23.9344L13.5254 23.8204C13.7774 20.5474 16.4384 17.9834 19.5834 17.9834C22.9284 17.9834 25.6494 20.7044 25.6494 24.0504C25.6494 27.3954 22.9284 30.1164 19.5834 30.1164ZM19.4504 14.4494C13.4504 14.4494 8.38339 18.4494 6.65039 24.0504C8.38339 29.6494 13.4504 33.6494 19.4504 33.6494C25.4504 33.6494 30.5174 29.6494 32.2504 24.0504C30.3834 18.5834 25.4504 14.4494 19.4504 14.4494Z"" fill=""white"" />
</svg>",

            CameraType.PTZ when isRecording => @"
<svg width=""24"" height=""24"" viewBox=""0 0 48 48"" fill=""none""
    xmlns=""http://www.w3.org/2000/svg"">
    <path fill-rule=""evenodd"" clip-rule=""evenodd"" d=""M34.002 18.5325V28.8545L40.195 23.6935L34.002 18.5325Z"" fill=""white"" />
    <path fill-rule=""evenodd"" clip-rule=""evenodd"" d=""M24.002 17.6935C20.689 17.6935 18.002 20.3805 18.002 23.6935C18.002 27.0065 20.689 29.6935 24.002 29.6935C27.315 29.6935 30.002 27.0065 30.002 23.6935C30.002 20.3805 27.315 17.6935 24.002 17.6935Z"" fill=""white"" />
    <path fill-rule=""evenodd"" clip-rule=""evenodd"" d=""M14.0016 28.8546V18.5326L7.80859 23.6936L14.0016 28.8546Z"" fill=""white"" />
    <path fill-rule=""evenodd"" clip-rule=""evenodd"" d=""M24.0008 39.887L29.1618 33.694H18.8398L24.0008 39.887Z"" fill=""white"" />
    <path fill-rule=""evenodd"" clip-rule=""evenodd"" d=""M24.0008 7.50012L18.8398 13.6931H29.1618L24.0008 7.50012Z"" fill=""white"" />
    <path fill-rule=""evenodd"" clip-rule=""evenodd"" d=""M19.0508 36.05C19.0508 39.916 15.9168 43.05 12.0508 43.05C8.18478 43.05 5.05078 39.916 5.05078 36.05C5.05078 32.184 8.18478 29.05 12.0508 29.05C15.9168 29.05 19.0508 32.184 19.0508 36.05Z"" fill=""#FF4D4D"" />
</svg>


",
            CameraType.PTZ => @"
<svg width=""24"" height=""24"" viewBox=""0 0 48 48"" fill=""none""
    xmlns=""http://www.w3.org/2000/svg"">
    <path fill-rule=""evenodd"" clip-rule=""evenodd"" d=""M34 18.5324V28.8544L40.193 23.6934L34 18.5324Z"" fill=""white"" />
    <path fill-rule=""evenodd"" clip-rule=""evenodd"" d=""M24 17.6935C20.687 17.6935 18 20.3805 18 23.6935C18 27.0065 20.687 29.6935 24 29.6935C27.313 29.6935 30 27.0065 30 23.6935C30 20.3805 27.313 17.6935 24 17.6935Z"" fill=""white"" />
    <path fill-rule=""evenodd"" clip-rule=""evenodd"" d=""M13.9996 28.8546V18.5326L7.80664 23.6936L13.9996 28.8546Z"" fill=""white"" />
    <path fill-rule=""evenodd"" clip-rule=""evenodd"" d=""M23.9989 39.8869L29.1599 33.6939H18.8379L23.9989 39.8869Z"" fill=""white"" />
    <path fill-rule=""evenodd"" clip-rule=""evenodd"" d=""M23.9989 7.50012L18.8379 13.6931H29.1599L23.9989 7.50012Z"" fill=""white"" />
</svg>

",
            _ when isRecording => @"
<svg version=""1.2"" baseProfile=""tiny"" id=""Layer_1""
    xmlns=""http://www.w3.org/2000/svg""
    xmlns:xlink=""http://www.w3.org/1999/xlink"" x=""0px"" y=""0px"" viewBox=""0 0 48 48"" overflow=""visible"" xml:space=""preserve"">
    <g>
        <rect x=""8"" y=""15"" width=""24"" height=""18"" />
        <polygon points=""35,21 35,27 42,31.2000008 42,16.7999992 	"" />
    </g>
    <circle fill-rule=""evenodd"" fill=""#FF0000"" cx=""12"" cy=""33"" r=""7"" />
</svg>
",
            _ => @"
<svg version=""1.2"" baseProfile=""tiny"" id=""Layer_1""
    xmlns=""http://www.w3.org/2000/svg""
    xmlns:xlink=""http://www.w3.org/1999/xlink"" x=""0px"" y=""0px"" viewBox=""0 0 48 48"" overflow=""visible"" xml:space=""preserve"">
    <g>
        <rect x=""8"" y=""15"" width=""24"" height=""18"" />
        <polygon points=""35,21 35,27 42,31.2000008 42,16.7999992 	"" />
    </g>
</svg>
"
        };
    }

    /// <summary>
    ///     Gets the icon for a disconnected camera
    /// </summary>
    /// <param name="device">Device information</param>
    /// <returns>SVG icon markup</returns>
    private string GetDisconnectedCameraIcon(VSSDevice device)
    {
        // Only the camera type decides the disconnected icon. There are no recording variants
        // here, and any type other than Fisheye or PTZ falls to the discard arm.
        return GetCameraType(device) switch
        {
            CameraType.Fisheye => @"
<svg width=""24"" height=""24"" viewBox=""0 0 48 48"" fill=""none""
    xmlns=""http://www.w3.org/2000/svg"">
    <path fill-rule=""evenodd"" clip-rule=""evenodd"" d=""M41.4 32.2666C39.799 29.9996 38.733 27.0666 37.667 23.9996C38.2 21.0666 38.733 18.1336 40.066 15.7336C37 17.5996 34.2 20.3996 33 23.9996C34.066 27.7336 37.933 30.6666 41.4 32.2666Z"" fill=""white"" />
    <path fill-rule=""evenodd"" clip-rule=""evenodd"" d=""M32.2 24C30.405 18.743 25.771 14.731 20.084 14.429L31.483 25.829C31.761 25.24 32.004 24.632 32.2 24Z"" fill=""white"" />
    <path fill-rule=""evenodd"" clip-rule=""evenodd"" d=""M19.5326 30.0664C16.1876 30.0664 13.4666 27.3454 13.4666 24.0004V23.8844L13.4746 23.7704C13.6276 21.7844 14.6766 20.0764 16.1726 19.0284L18.3436 21.1984C17.3156 21.6684 16.5646 22.7234 16.4666 24.0004C16.4666 25.7334 17.9326 27.0664 19.5326 27.0664C20.8146 27.0664 21.8746 26.2614 22.3416 25.1974L24.5386 27.3944C23.4476 29.0014 21.6176 30.0664 19.5326 30.0664ZM8.42961 8.4574L7.01561 9.8714L13.1446 16.0004C10.0606 17.6674 7.67861 20.5134 6.59961 24.0004C8.33261 29.5994 13.3996 33.5994 19.3996 33.5994C22.5626 33.5994 25.4506 32.4704 27.7416 30.5974L38.1286 40.9834L39.5426 39.5694L8.42961 8.4574Z"" fill=""white"" />
</svg>
",
            CameraType.PTZ => @"
<svg width=""24"" height=""24"" viewBox=""0 0 48 48"" fill=""none""
    xmlns=""http://www.w3.org/2000/svg"">
    <path fill-rule=""evenodd"" clip-rule=""evenodd"" d=""M13.9996 29.1611V18.8391L7.80664 24.0001L13.9996 29.1611Z"" fill=""white"" />
    <path fill-rule=""evenodd"" clip-rule=""evenodd"" d=""M23.9989 40.1934L29.1599 34.0004H18.8379L23.9989 40.1934Z"" fill=""white"" />
    <path fill-rule=""evenodd"" clip-rule=""evenodd"" d=""M29.161 14L24 7.80701L19.209 13.555L19.654 14H29.161Z"" fill=""white"" />
    <path fill-rule=""evenodd"" clip-rule=""evenodd"" d=""M40.193 24L34 18.839V28.346L34.445 28.79L40.193 24Z"" fill=""white"" />
    <path fill-rule=""evenodd"" clip-rule=""evenodd"" d=""M23.9989 18C23.8879 18 23.7799 18.011 23.6699 18.017L29.9819 24.329C29.9879 24.219 29.9989 24.111 29.9989 24C29.9989 20.687 27.3119 18 23.9989 18Z"" fill=""white"" />
    <path fill-rule=""evenodd"" clip-rule=""evenodd"" d=""M8.42963 8.45703L7.01562 9.87103L18.5806 21.436C18.2126 22.215 17.9996 23.082 17.9996 24C17.9996 27.313 20.6856 30 23.9996 30C24.9176 30 25.7846 29.787 26.5626 29.418L38.1286 40.983L39.5426 39.569L8.42963 8.45703Z"" fill=""white"" />
</svg>


",
            _ => @"
<svg version=""1.2"" baseProfile=""tiny"" id=""Layer_1""
    xmlns=""http://www.w3.org/2000/svg""
    xmlns:xlink=""http://www.w3.org/1999/xlink"" x=""0px"" y=""0px"" viewBox=""0 0 48 48"" overflow=""visible"" xml:space=""preserve"">
    <g>
        <polygon points=""35,21 35,27 42,31.2000008 42,16.7999992 	"" />
        <polygon points=""32,15 20.7000008,15 32,26.2999992 	"" />
        <polygon points=""8.3999996,8.5 7,9.8999996 12.1000004,15 8,15 8,33 30.1000004,33 38.0999985,41 39.5,39.5999985
       "" />
    </g>
</svg>
"
        };
    }

    /// <summary>
    ///     Determines the camera type based on its model
    /// </summary>
    /// <param name="device">Device information</param>
    /// <returns>The camera type</returns>
    private CameraType GetCameraType(VSSDevice device)
    {
        // A null or empty model cannot match any prefix, so it is treated as Default instead of
        // throwing.
        if (string.IsNullOrEmpty(device.model))
            return CameraType.Default;

        // Matching uses StartsWith(string), which is culture-sensitive and case-sensitive. For
        // example, "FE-1234" becomes Fisheye and "PTZ100" becomes PTZ through "PT", but "fe-1234"
        // or "X-PT" fall through to Default. Fisheye prefixes are checked first, and none of them
        // overlaps a PTZ prefix, so the order only matters if overlapping prefixes are added.
        var model = device.model;

        // Fisheye cameras
        if (model.StartsWith("FE") || model.StartsWith("SF") || model.StartsWith("CC"))
            return CameraType.Fisheye;

        // PTZ cameras
        if (model.StartsWith("SD") || model.StartsWith("PD") || model.StartsWith("PT") || model.StartsWith("PZ"))
            return CameraType.PTZ;

        return CameraType.Default;
    }
}
