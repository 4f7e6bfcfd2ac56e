namespace Meltalix.Service;

/// <summary>
/// Days of history the storage keeps, and so how far back a report can look.
/// </summary>
public static class DataRetentionDay
{
    public const int DAY = 30;
}
