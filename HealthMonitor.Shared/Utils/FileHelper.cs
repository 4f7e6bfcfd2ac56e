using System;
using System.IO;
using System.Security.Cryptography;

namespace HealthMonitor.Shared.Utils;

public static class FileHelper
{
    // Find a file in a folder by its SHA256 checksum
    public static string? FindFileInFolderBySha256(string folderPath, string sha256)
    {
        // Validate parameters
        if (string.IsNullOrEmpty(folderPath) || string.IsNullOrEmpty(sha256))
        {
            return null;
        }
        // Check if the folder exists
        if (!Directory.Exists(folderPath))
        {
            return null;
        }

        // Iterate through all files in the folder
        var files = Directory.GetFiles(folderPath, "*", SearchOption.AllDirectories);
        // Hashes every file in the whole tree until one matches, so cost grows with total folder
        // size; the first match in enumeration order wins when copies exist.
        foreach (var file in files)
        {
            // Get the SHA256 checksum of the file
            var fileSha256 = GetFileSha256(file);

            // Check if the checksum matches
            if (fileSha256.Equals(sha256, StringComparison.OrdinalIgnoreCase))
            {
                return file;
            }
        }

        return null;
    }
    // Calculate the SHA256 checksum of a file
    public static string GetFileSha256(string filePath)
    {
        using (var sha256 = SHA256.Create())
        using (var fileStream = File.OpenRead(filePath))
        {
            var hashBytes = sha256.ComputeHash(fileStream);
            // Produces 64 lowercase hex characters with no separators; callers compare
            // case-insensitively, so uppercase input also matches.
            return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
        }
    }
    /// <summary>
    /// Empty path or checksum gives false, but a missing or unreadable file still throws from
    /// File.OpenRead.
    /// </summary>
    public static bool CompareFileSha256(string filePath, string sha256)
    {
        // Validate parameters
        if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(sha256))
        {
            return false;
        }
        return GetFileSha256(filePath).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }
    // Get Current Free Disk Space
    public static long GetCurrentFreeDiskSpace()
    {
        // Reports space on the drive holding the system directory (the program's folder where
        // there is none), not on any folder passed elsewhere.
        DriveInfo driveInfo = new DriveInfo(Path.GetPathRoot(string.IsNullOrEmpty(Environment.SystemDirectory) ? AppContext.BaseDirectory : Environment.SystemDirectory));
        return driveInfo.AvailableFreeSpace;
    }
}
