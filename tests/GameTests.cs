/*
 * Runs a single game from a script of commands and checks the screen text, log lines and settings
 * file that result. Play builds a game with optional arguments and config text, sends the whole
 * script, returns what Finish gives back, and disposes the game through the using declaration.
 */
namespace BigWalk.Mimics.Tests;

/// The one-game jobs, each from the example as a player would run it.
public class GameTests {
    /// <summary>
    /// Makes this game the host, registers Alice as the local host player 1, and gives it half a
    /// second; most scripts here start from this.
    /// </summary>
    private const string Host = "host\nplayer 1 76561198000001001 local host name Alice\nwait 0.5";

    private static string Play(string script, string arguments = "", string? config = null) {
        using var game = new Example(arguments, config);
        game.Send(script);
        return game.Finish();
    }

    [Fact]
    public void LoadWritesTheSettingsAndKeepsAnEditedKey() {
        // The config starts with RecordVoice moved to F8, so F7 should do nothing, and the file
        // must keep that edit while the other defaults are still written.
        using var game = new Example(config: "[Keys]\nRecordVoice = F8\n");
        game.Send("player 1 76561198000001002 local", "wait 0.5", "tap F7", "wait 0.5", "tap F8", "wait 0.5");
        var output = game.Finish();
        Assert.Contains("[Info   :Big Walk Mimics] Ready.", output);
        // Only F8 records now: one refusal, since no host was found.
        Assert.Single(output.Split('\n'), line => line.Contains("The host's Mimics mod hasn't connected yet"));
        var config = File.ReadAllText(game.ConfigPath);
        Assert.Contains("RecordVoice = F8", config);
        Assert.Contains("## Withdraw your voice samples from this session.", config);
        foreach (var entry in new[] { "ClearVoice = F6", "RestartHunt = F11", "AutoSpawn = true" })
            Assert.Contains(entry, config);
    }

    [Fact]
    public void StatusLineShowsForFourAndAHalfSeconds() {
        // The host script ends at 0.5 s, so the first show comes at 4 s, while the line is up, and
        // the second at 5 s, when the screen is blank.
        var output = Play(Host + "\nwait 3.5\nshow\nwait 1\nshow");
        Assert.Contains("[show] screen Mimics spawn when the group splits\n", output);
        Assert.EndsWith("[show] screen ", output);
        Assert.Contains("[screen] Looking for the host's Mimics mod", Play("player 1 76561198000001003 local\nwait 0.5"));
    }

    [Fact]
    public void RecordingKeepsALineOnlyWhenTheMicHearsSomething() {
        // Mic level 0.4 gives a saved line, level 0 gives nothing captured, and a switched-off mic
        // refuses recording before it starts.
        var output = Play(Host + "\nmic 0.4\nwait 0.2\npress F7\nwait 1\nrelease F7\nwait 0.3" +
            "\nmic 0\nwait 0.2\npress F7\nwait 1\nrelease F7\nwait 0.3\nmic off\nwait 0.2\ntap F7\nwait 0.3");
        Assert.Contains("[screen] Recording a mimic line (4 seconds max)\n[screen] Mimic voice line saved\n" +
            "[screen] Recording a mimic line (4 seconds max)\n[screen] No voice captured\n" +
            "[screen] Enable your game mic before recording a mimic line", output);
    }

    [Fact]
    public void ClearVoiceSaysTheSamplesWereCleared() =>
        Assert.Contains("[screen] Your mimic voice samples were cleared", Play(Host + "\ntap F6\nwait 0.3"));

    [Fact]
    public void SceneLoadStartsTheHuntOver() {
        var output = Play(Host + "\nwait 5\nscene\nplayer 1 76561198000001004 local host name Alice\nwait 0.5");
        Assert.Equal(2, output.Split('\n').Count(line => line == "[screen] Mimics spawn when the group splits"));
    }

    [Fact]
    public void SmokeTestPassesAndProbesTheSteamLoopback() {
        // Both games get the same arguments, but only withSteam is given a SteamID, so only it can
        // obtain a local player ID for the probe.
        using var withSteam = new Example("--bigwalk-mimics-smoke");
        using var withoutSteam = new Example("--bigwalk-mimics-smoke");
        withSteam.Send("steam 76561198000001005", "wait 9");
        withoutSteam.Send("wait 9");
        var output = withSteam.Finish();
        Assert.Contains("Survival smoke passed:", output);
        Assert.Contains("Steam loopback received both the join and max-size voice packets.", output);
        Assert.Contains("[Warning:Big Walk Mimics] Steam smoke probe could not obtain a local player ID.", withoutSteam.Finish());
    }
}
