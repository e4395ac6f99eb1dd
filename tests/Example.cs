using System.Diagnostics;

namespace BigWalk.Mimics.Tests;

/// One example game in a process and folder of its own, fed commands and read line by line.
internal sealed class Example : IDisposable {
    private readonly Process _process;
    private readonly List<string> _lines = new();

    internal Example(string arguments = "", string? config = null) {
        Folder = Directory.CreateTempSubdirectory("mimics-").FullName;
        if (config != null) {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            File.WriteAllText(ConfigPath, config);
        }
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "example.dll")}\" {arguments}") {
            WorkingDirectory = Folder, RedirectStandardInput = true, RedirectStandardOutput = true,
        })!;
        _process.OutputDataReceived += (_, line) => {
            if (line.Data != null)
                lock (_lines) _lines.Add(line.Data);
        };
        _process.BeginOutputReadLine();
    }

    internal string Folder { get; }
    internal string ConfigPath => Path.Combine(Folder, "BepInEx", "config", "scout.bigwalk.mimics.cfg");
    internal int Mark { get { lock (_lines) return _lines.Count; } }
    internal string Output => Since(0);

    internal string Since(int mark) {
        lock (_lines) return string.Join("\n", _lines.Skip(mark));
    }

    internal void Send(params string[] commands) {
        foreach (var command in commands)
            _process.StandardInput.WriteLine(command);
    }

    /// Waits until a line from mark on holds the text; false when it doesn't come in time.
    internal bool Saw(string text, double seconds = 10, int mark = 0) {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Thread.Sleep(50))
            if (Since(mark).Contains(text))
                return true;
        return Since(mark).Contains(text);
    }

    /// Runs what was sent to its end and gives everything the game printed.
    internal string Finish() {
        _process.StandardInput.Close();
        _process.WaitForExit();
        return Output;
    }

    public void Dispose() {
        if (!_process.HasExited)
            _process.Kill();
        _process.WaitForExit();
        Directory.Delete(Folder, true);
    }
}
