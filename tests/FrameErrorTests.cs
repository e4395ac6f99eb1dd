/*
 * Checks that a run of frames that all throw logs one error, and that a single frame completing
 * between two such runs lets the next run log again; the count comes from console output captured
 * during the test.
 */
using BigWalk.Mimics.Example;

namespace BigWalk.Mimics.Tests;

public class FrameErrorTests {
    [Fact]
    public void AFailingStreakIsLoggedOnceAndACleanFrameRearmsIt() {
        var log = new StringWriter();
        var console = Console.Out;
        // The console is redirected so the log lines can be counted, and the finally block
        // restores the original writer even if a frame call throws out of the test.
        Console.SetOut(log);
        try {
            var game = new Game();
            game.Run("player 1 76561198000001006 local host");
            var clear = Plugin.Instance.Clear;
            // A missing key setting makes every frame throw.
            Plugin.Instance.Clear = null!;
            for (var frame = 0; frame < 5; frame++)
                game.Frame();
            Plugin.Instance.Clear = clear;
            game.Frame();
            Plugin.Instance.Clear = null!;
            for (var frame = 0; frame < 5; frame++)
                game.Frame();
            Plugin.Instance.Clear = clear;
        } finally {
            Console.SetOut(console);
        }
        // Ten failing frames in two runs must give exactly two NullReferenceException log lines.
        Assert.Equal(2, log.ToString().Split('\n').Count(line => line.StartsWith("[Error  :Big Walk Mimics] System.NullReferenceException")));
    }
}
