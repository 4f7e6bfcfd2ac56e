/*
 * Login credentials; Required makes validation reject null or empty values.
 */
using System.ComponentModel.DataAnnotations;

namespace HealthMonitor.Shared.Dto;

public class UserInfo
{

    [Required]
    public string Username { get; set; }

    [Required]
    public string Password { get; set; }
}
