/*
 * Holds user preferences and keeps them as indented JSON in a settings file under the local
 * application data folder. When the file is missing or cannot be read, defaults are used instead.
 */
namespace Evtavel.CommandCenter;
using System.IO;
using System.Text.Json;

public sealed class UserConfiguration
{
    public string Accent { get; set; } = "Cyan";
    public string? EvtavelId { get; set; }
    public string? Nickname { get; set; }
    public string? SessionCredential { get; set; }
    public string? ProductionChatBaseUrl { get; set; }
    public bool MiniChatClosed { get; set; }
    /// <summary>
    /// Unlike the other flags, pinning defaults to true when no saved value exists.
    /// </summary>
    public bool MiniChatPinned { get; set; } = true;
    public double? MiniChatLeft { get; set; }
    public double? MiniChatTop { get; set; }

    private static string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVTAVEL", "CommandCenter", "settings.json");

    public static UserConfiguration Load()
    {
        // A missing file, a JSON null or any read or parse failure all yield a default instance,
        // so callers never get null.
        try { return File.Exists(SettingsPath) ? JsonSerializer.Deserialize<UserConfiguration>(File.ReadAllText(SettingsPath)) ?? new() : new(); }
        catch { return new(); }
    }

    public void Save()
    {
        try
        {
            // Creates the EVTAVEL/CommandCenter folders if absent. Any write failure is
            // swallowed, so a failed save leaves no trace.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}

internal static class AppVersion
{
    internal const string Display = "420.8";
}
