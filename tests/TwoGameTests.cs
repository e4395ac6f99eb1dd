/*
 * Starts several games at once, one host and the rest clients, and drives them with command
 * scripts to check connection, mimic spawning, catching, spectating and voice lines as each game
 * sees them. Games gives every game its SteamID and registers all players in every game; Mimic
 * polls a game's show output for a mimic's position and body; Number reads one captured
 * coordinate. Every test disposes all its games in a finally block, so a failed assertion leaves
 * no game running.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace BigWalk.Mimics.Tests;

/// The hunt between games started side by side: the host is Alice's game, the others join it.
/// Each test has SteamIDs of its own, so that tests running at once don't share ports.
public class TwoGameTests {
    private static Example[] Games(int test, string? hostConfig = null, params string[] others) {
        var names = new[] { "Alice" }.Concat(others).ToArray();
        // An ID is the base plus the test number times 10 plus the player's index; test 1's second
        // player, Bob, gets 76561198000002011, the ID registered again after the scene load below.
        var ids = names.Select((_, index) => 76561198000002000UL + (ulong)(test * 10 + index)).ToArray();
        var games = names.Select((_, index) => new Example(config: index == 0 ? hostConfig : null)).ToArray();
        for (var game = 0; game < games.Length; game++) {
            // Only the first game sends host; in every game the player commands mark Alice as host
            // and mark as local only the player whose own game it is.
            games[game].Send($"steam {ids[game]}", game == 0 ? "host" : "");
            for (var player = 0; player < names.Length; player++)
                games[game].Send($"player {player + 1} {ids[player]} {(player == 0 ? "host " : "")}{(player == game ? "local " : "")}name {names[player]}");
        }
        return games;
    }

    private static void All(IEnumerable<Example> games, params string[] commands) {
        foreach (var game in games)
            game.Send(commands);
    }

    /// The first mimic line of a show, waiting for a mimic to appear.
    private static Match Mimic(Example game, double seconds) {
        // Sends show every 100 ms and reads only the output after the mark taken just before,
        // until a mimic line turns up or time runs out; groups 1 to 3 are the position and group 4
        // the body.
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until;) {
            var mark = game.Mark;
            game.Send("show");
            Thread.Sleep(100);
            var mimic = Regex.Match(game.Since(mark), @"\[show\] mimic at \((\S+), (\S+), (\S+)\), body: (.*)");
            if (mimic.Success)
                return mimic;
        }
        throw new TimeoutException(game.Output);
    }

    /// <summary>
    /// Parsed with the invariant culture, since the shown numbers use a point for decimals.
    /// </summary>
    private static float Number(Match match, int group) => float.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture);

    [Fact]
    public void ClientJoinsIsDroppedAfterSilenceAndJoinsAgain() {
        var games = Games(1, null, "Bob");
        var (host, client) = (games[0], games[1]);
        try {
            Assert.True(client.Saw("[screen] Mimic hunt connected", 10), client.Output);
            // A scene load gives the host a new round, which sends nothing to the old one.
            var mark = client.Mark;
            // After the scene the host registers the same two SteamIDs, and the client is expected
            // to see the connection drop and then come back.
            host.Send("scene", "player 1 76561198000002010 local host name Alice", "player 2 76561198000002011 name Bob");
            Assert.True(client.Saw("[screen] Mimic connection interrupted", 12, mark), client.Output);
            Assert.True(client.Saw("[screen] Mimic hunt connected", 5, mark), client.Output);
            // A player who leaves loses the session for good.
            mark = client.Mark;
            host.Send("leave 2");
            Assert.True(client.Saw("[screen] Mimic connection interrupted", 12, mark), client.Output);
            // After player 2 leaves, no reconnect may come within four seconds.
            Assert.False(client.Saw("[screen] Mimic hunt connected", 4, mark), client.Output);
        } finally {
            foreach (var game in games)
                game.Dispose();
        }
    }

    [Fact]
    public void SplitSpawnsAMimicWearingAnotherPlayer() {
        // Three pairs run side by side: Bob with his looks, Bob without them, and a host whose
        // config turns AutoSpawn off.
        var pairs = new[] { Games(2, null, "Bob"), Games(3, null, "Bob nolooks"), Games(4, "[Host]\nAutoSpawn = false\n", "Bob") };
        try {
            foreach (var pair in pairs)
                All(pair, "wait 1", "walk 1 -5 0", "walk 2 5 0", "wait 2", "walk 1 0 0", "walk 2 0 0");
            var spawned = Mimic(pairs[0][0], 15);
            // 7 to 11 m from Alice, less what it ran towards her before the show, and on the ground.
            var distance = MathF.Sqrt(MathF.Pow(Number(spawned, 1) + 10, 2) + MathF.Pow(Number(spawned, 3), 2));
            Assert.InRange(distance, 6.3f, 11f);
            Assert.InRange(Number(spawned, 2), -0.1f, 0.1f);
            const string looks = "Copied appearance (Bob head), Copied appearance (Bob torso), Copied appearance (Bob legs)";
            Assert.Equal(looks, spawned.Groups[4].Value);
            Assert.Equal(looks, Mimic(pairs[0][1], 2).Groups[4].Value);
            // The primitive body when Bob has no looks.
            Assert.StartsWith("Capsule (Default-Material (Instance)), Sphere", Mimic(pairs[1][0], 3).Groups[4].Value);
            Assert.StartsWith("Capsule", Mimic(pairs[1][1], 2).Groups[4].Value);
            // Once Alice is caught, with no one in sight, the mimic replays Bob's walk.
            Assert.True(pairs[0][0].Saw("[screen] Spectating Bob", 10), pairs[0][0].Output);
            // The remembered 5 s hold 2 s of walking, so within 5.5 s it goes some metres.
            var start = Mimic(pairs[0][0], 2);
            var moved = 0f;
            // Samples every half second, at most 11 times, and stops once the largest x plus z
            // distance from the start reaches 3 m.
            for (var sample = 0; sample < 11 && moved < 3f; sample++) {
                Thread.Sleep(500);
                var now = Mimic(pairs[0][0], 2);
                moved = MathF.Max(moved, MathF.Abs(Number(now, 1) - Number(start, 1)) + MathF.Abs(Number(now, 3) - Number(start, 3)));
            }
            Assert.True(moved >= 3f, pairs[0][0].Output);
            // With AutoSpawn off the client still connects, but the host shows no mimic.
            Assert.True(pairs[2][1].Saw("[screen] Mimic hunt connected", 1), pairs[2][1].Output);
            pairs[2][0].Send("show");
            Assert.True(pairs[2][0].Saw("[show] screen", 2));
            Assert.DoesNotContain("[show] mimic", pairs[2][0].Output);
        } finally {
            foreach (var game in pairs.SelectMany(pair => pair))
                game.Dispose();
        }
    }

    [Fact]
    public void MimicCatchesEveryoneWhileTheCaughtSpectate() {
        var games = Games(5, null, "Bob", "Carol");
        var host = games[0];
        try {
            // Teleports, so that no one's movement is remembered and the mimic stands where it catches.
            All(games, "wait 1", "at 1 -10 0", "at 2 10 0", "at 3 12 0");
            Assert.True(host.Saw("[screen] Spectating Bob / Left / Right arrows to switch", 15), host.Output);
            var mark = host.Mark;
            // Alice tries to walk and opens the menu while caught; RightArrow moves the view to
            // Carol and LeftArrow back to Bob.
            host.Send("walk 1 3 0", "tap Escape", "wait 0.5", "show", "tap RightArrow", "wait 0.2", "tap LeftArrow", "wait 0.2");
            Assert.True(host.Saw("[screen] Spectating Bob", 3, host.Mark + 5), host.Output);
            var spectating = host.Since(mark);
            // The caught player stays at -10 with every bypass on, the body frozen and the menu
            // open, while the camera sits between 6 and 13 on x, near Bob at 10.
            Assert.Contains("[show] player 1 Alice at (-10.00, 0.00, 0.00), bypass True/True/True, rigidbody FreezeAll, menu open", spectating);
            Assert.Matches(@"\[show\] camera at \((6|7|8|9|10|11|12|13)\.", spectating);
            Assert.Contains("[screen] Spectating Carol / Left / Right arrows to switch\n[screen] Spectating Bob", spectating);
            // Bob and Carol move onto Alice's spot, where the mimic stands, so they are caught
            // too.
            All(games, "at 2 -10 0", "at 3 -10 0");
            foreach (var game in games)
                Assert.True(game.Saw("[screen] Everyone was caught", 10), game.Output);
            mark = games[1].Mark;
            // F11 on the host restarts the hunt: the camera goes back to the origin, Alice is free
            // again, and Bob's game frees him as well.
            host.Send("walk 1 0 0", "tap F11", "wait 0.5", "show");
            Assert.True(host.Saw("[screen] The hunt restarted", 3), host.Output);
            Assert.True(host.Saw("[show] camera at (0.00, 0.00, 0.00)", 3), host.Output);
            Assert.Contains("Alice at (-10.00, 0.00, 0.00), bypass False/False/False, rigidbody None", host.Output);
            Assert.True(games[1].Saw("[screen] -", 3, mark), games[1].Output);
            games[1].Send("show");
            Assert.True(games[1].Saw("Bob at (-10.00, 0.00, 0.00), bypass False/False/False, rigidbody None", 3, mark), games[1].Output);
        } finally {
            foreach (var game in games)
                game.Dispose();
        }
    }

    [Fact]
    public void ClientVoiceLineIsSpokenOnBothGamesUntilWithdrawn() {
        var games = Games(6, null, "Bob");
        var (host, client) = (games[0], games[1]);
        try {
            All(games, "wait 1", "at 1 -10 0", "at 2 10 0");
            Assert.True(client.Saw("[screen] Mimic hunt connected", 10), client.Output);
            client.Send("mic 0.3", "wait 0.5", "press F7", "wait 2.5", "release F7");
            Assert.True(client.Saw("[screen] Mimic voice line sent to the host", 10), client.Output);
            // 2.50 s matches the 2.5 s the key was held, and peak 0.30 matches the mic level, on
            // the host and on the client alike.
            const string line = "plays \"Mimic voice\": 2.50 s, peak 0.30";
            Assert.True(host.Saw(line, 25), host.Output);
            Assert.True(client.Saw(line, 2), client.Output);
            var (hostMark, clientMark) = (host.Mark, client.Mark);
            client.Send("tap F6");
            Assert.True(client.Saw("[screen] Your mimic voice samples were cleared", 2, clientMark), client.Output);
            // After F6 the line stops on both games.
            Assert.True(host.Saw(" stops", 2, hostMark), host.Output);
            Assert.True(client.Saw(" stops", 2, clientMark), client.Output);
        } finally {
            foreach (var game in games)
                game.Dispose();
        }
    }
}
