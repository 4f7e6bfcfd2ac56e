/*
 * SqlSugar entity for a managed PoE switch, with CSV and display labels on its listed columns. It
 * builds HTTP API addresses from Ip and Port and keeps the switch type as an integer column behind
 * an enum property. It also derives a per-switch session id and checks response bodies for the
 * type's login page marker.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using CsvHelper.Configuration.Attributes;
using SqlSugar;
using Meltalix.Shared.Data.Models;

namespace Meltalix.Shared.Data.Models;

[Table("PoESwitch")]
public class PoESwitch
{
    [Key] [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
    public int Id { get; set; }

    [DisplayName("Device Name")]
    [CsvHelper.Configuration.Attributes.Name("Device Name")]
    public string Name { get; set; }

    [DisplayName("IP")]
    [CsvHelper.Configuration.Attributes.Name("IP")]
    public string Ip { get; set; }

    public string Username { get; set; }

    /// <summary>
    /// Both SqlSugar and NotMapped-aware mappings exclude this property, so the password is never
    /// written to the table.
    /// </summary>
    [SugarColumn(IsIgnore = true)]
    [NotMapped]
    public string Password { get; set; }

    public string Ticket { get; set; }

    [DisplayName("Model")]
    [CsvHelper.Configuration.Attributes.Name("Model")]
    public string ModelName { get; set; }

    [CsvHelper.Configuration.Attributes.Name("MAC")]
    [DisplayName("MAC")]
    [global::System.ComponentModel.DataAnnotations.Display(Name = "MAC")]
    public string Mac { get; set; }

    public int Port { get; set; }
    /// <summary>
    /// L2 switches use the Ip with dots and colons stripped, so a.b.c.d becomes abcd, while other
    /// types use switchCookie.
    /// </summary>
    [NotMapped]
    [SugarColumn(IsIgnore = true)]
    public string sessid => PoEType == PoEType.L2 
        ? (string.IsNullOrEmpty(Ip) ? "" : Ip.Replace(".", "").Replace(":", ""))
        : switchCookie;

    [NotMapped]
    [SugarColumn(IsIgnore = true)]
    public string switchCookie { get; set; }

    /// <summary>
    /// This is the persisted column behind PoEType, so enum numbers must stay stable once rows
    /// exist.
    /// </summary>
    public int PoETypeInt { get; set; }

    [NotMapped]
    [SugarColumn(IsIgnore = true)]
    public PoEType PoEType
    {
        get => (PoEType)PoETypeInt;
        set => PoETypeInt = (int)value;
    }

    public DateTime CreatedAt { get; set; }

    public DateTime? UpdatedAt { get; set; }

    public string GetAPIUrl(string API)
    {
        return $"http://{Ip}:{Port}/{API}";
    }

    /// <summary>
    /// L2 looks for login.html and Lite for /login.cgi. Other types return false, and a null body
    /// throws for L2 and Lite.
    /// </summary>
    public bool needRefresh(string responseString)
    {
        switch (PoEType)
        {
            case PoEType.L2:
                if (responseString.Contains("login.html"))
                {
                    return true;
                }

                break;
            case PoEType.Lite:
                if (responseString.Contains("/login.cgi"))
                {
                    return true;
                }

                break;
        }

        return false;

    }
}
