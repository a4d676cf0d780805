/*
 * Round-trips UserConfiguration through settings.json and checks that an unreadable file loads as
 * defaults. The constructor points XDG_DATA_HOME at a new temp folder for each test, and Dispose
 * restores the previous value, so the user's real settings are never read or written.
 */
using Evtavel.CommandCenter;
using Xunit;

namespace Evtavel.CommandCenter.Tests;

/// <summary>Points local application data (XDG_DATA_HOME here) at a temp folder.</summary>
public sealed class UserConfigurationTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the value before it is
    /// replaced.
    /// </summary>
    private readonly string? _before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _home = Directory.CreateTempSubdirectory().FullName;

    public UserConfigurationTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home);

    public void Dispose() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _before);

    /// <summary>
    /// Save writes here, under the redirected folder; the first test asserts the file exists.
    /// </summary>
    private string SettingsFile => Path.Combine(_home, "EVTAVEL", "CommandCenter", "settings.json");

    [Fact]
    public void SaveThenLoadGivesTheSameSettings()
    {
        var saved = new UserConfiguration { Accent = "Magenta", EvtavelId = "id", Nickname = "nick", SessionCredential = "secret", ProductionChatBaseUrl = "https://localhost:5443/", MiniChatClosed = true, MiniChatPinned = false, MiniChatLeft = 10.5, MiniChatTop = 20 };
        saved.Save();

        Assert.True(File.Exists(SettingsFile));
        // Equivalent compares property by property, so every value set above must survive the
        // round trip.
        Assert.Equivalent(saved, UserConfiguration.Load());
    }

    [Fact]
    public void BrokenSettingsFileGivesDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        // Invalid JSON makes Load fall back to defaults: pinned, accent Cyan and no identity.
        File.WriteAllText(SettingsFile, "{ not json");

        UserConfiguration loaded = UserConfiguration.Load();

        Assert.True(loaded.MiniChatPinned);
        Assert.Equal("Cyan", loaded.Accent);
        Assert.Null(loaded.EvtavelId);
    }
}
