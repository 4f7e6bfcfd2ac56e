/*
 * Reads the name from the DataAnnotations Display attribute on an enum value's field, or null when
 * the field lacks that attribute.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Linq;

namespace HealthMonitor.Shared.Utils;

public static class EnumExtensions
{
    public static string? GetDisplayName(this Enum enumValue)
    {
        return enumValue.GetType().GetMember(enumValue.ToString())
        .First()
        .GetCustomAttribute<DisplayAttribute>()?
        .GetName();
    }
}
