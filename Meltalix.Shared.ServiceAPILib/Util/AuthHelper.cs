using System.Security.Cryptography;
using System.Text;

namespace Meltalix.Shared.ServiceAPILib.Util;

/// <summary>
/// Decodes the secrets the program is handed: the config's AES ticket and the tree's hex
/// passwords.
/// </summary>
public static class AuthHelper
{
    /// <summary>
    /// The program's own ticket key (AES-256-CBC, zero IV, PKCS7, base64 text); the README says
    /// how a ticket is made with it.
    /// </summary>
    private const string TicketKey = "HealthMonitor-VMS-Ticket-Key-001";

    public static string AesDecrypt(string cipherText)
    {
        using var aes = Aes.Create();
        aes.Key = Encoding.UTF8.GetBytes(TicketKey);
        aes.IV = new byte[aes.BlockSize / 8];
        var plain = aes.DecryptCbc(Convert.FromBase64String(cipherText), aes.IV);
        return Encoding.UTF8.GetString(plain);
    }

    public static string FromHexString(string hex)
    {
        return string.IsNullOrEmpty(hex) ? hex : Encoding.UTF8.GetString(Convert.FromHexString(hex));
    }
}
