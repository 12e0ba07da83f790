namespace GeekMovies.Models;

/// <summary>
/// CurrentVersion is the value compared with the server's latest version.
/// </summary>
public static class VersionInfo
{
    public const string CurrentVersion = "1.0.5";
    
    public static string GetShortVersion()
    {
        var parts = CurrentVersion.Split('.');
        if (parts.Length >= 3)
            return $"{parts[0]}.{parts[1]}.{parts[2]}";
        return CurrentVersion;
    }
}
