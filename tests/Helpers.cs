/*
 * Test helpers. Repo finds the repository root by walking up from the test binaries until
 * native/team-sdk.json exists, and supplies paths, the scenario and temporary layout copies. Proc
 * starts a process in that root, queues its stdout lines from the asynchronous read callback, and
 * lets a test wait for a matching line, write to stdin and await the exit. Next consumes lines, so
 * lines passed over while searching are lost to later calls.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

static class Repo
{
    public static readonly string Root = Find(AppContext.BaseDirectory);
    /// <summary>
    /// The trailing separator of BaseDirectory is trimmed first, because GetDirectoryName of "a/b/"
    /// is "a/b"; at the filesystem root GetDirectoryName gives null and Path.Combine throws.
    /// </summary>
    static string Find(string dir) => System.IO.File.Exists(Path.Combine(dir, "native", "team-sdk.json")) ? dir : Find(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(dir))!);
    public static string File(string path) => Path.Combine(Root, path);
    public static JsonNode Scenario() => JsonNode.Parse(System.IO.File.ReadAllText(File("stubs/lmu/scenario.json")))!;
    // Copies of the layouts in a folder of their own: the team layout lists one header, h.hpp, with the
    // SHA-256 of "h1" and the given content; the rF2 layout, when asked for, is changed by the caller.
    public static string Layouts(string header, Action<JsonNode>? rf2 = null)
    {
        string dir = Directory.CreateTempSubdirectory().FullName; System.IO.File.WriteAllText(Path.Combine(dir, "h.hpp"), header);
        var team = JsonNode.Parse(System.IO.File.ReadAllText(File("native/team-sdk.json")))!; team["headers"] = new JsonObject { ["h.hpp"] = Convert.ToHexString(SHA256.HashData("h1"u8)) };
        System.IO.File.WriteAllText(Path.Combine(dir, "team-sdk.json"), team.ToJsonString());
        if (rf2 != null) { var r = JsonNode.Parse(System.IO.File.ReadAllText(File("native/rf2-layout.json")))!; rf2(r); System.IO.File.WriteAllText(Path.Combine(dir, "rf2-layout.json"), r.ToJsonString()); }
        return Path.Combine(dir, "team-sdk.json");
    }
}
// A program started from the repository root, its output lines collected as they come.
sealed class Proc : IDisposable
{
    readonly Process p; readonly BlockingCollection<string> lines = new();
    public Proc(string file, params string[] args)
    {
        var info = new ProcessStartInfo(file) { WorkingDirectory = Repo.Root, RedirectStandardOutput = true, RedirectStandardInput = true };
        foreach (var a in args) info.ArgumentList.Add(a);
        // Wine 8 crashes .NET's finalizer unless W^X is off.
        info.Environment["WINEDEBUG"] = "-all"; info.Environment["DOTNET_EnableWriteXorExecute"] = "0";
        // The handler is attached before BeginOutputReadLine; the null Data that marks the end of
        // the stream is dropped.
        p = Process.Start(info)!; p.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); }; p.BeginOutputReadLine();
    }
    public static Proc Wine(string exe, params string[] args) => new("wine", [exe, .. args]);
    public string Next(Func<string, bool> fits, int seconds = 60)
    {
        // All takes share one deadline: each TryTake waits only for the time remaining, so lines
        // that do not fit never extend the wait; at zero, TryTake returns false at once and
        // TimeoutException follows.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); lines.TryTake(out var line, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds));) if (fits(line)) return line;
        throw new TimeoutException("Aucune ligne attendue");
    }
    /// <summary>
    /// Only lines starting with '{' are parsed, then filtered by type and, if given, by status; a
    /// line that starts with '{' but is not JSON throws JsonException.
    /// </summary>
    public JsonNode Next(string type, string? status = null) => JsonNode.Parse(Next(l => l.StartsWith('{') && JsonNode.Parse(l) is var n && (string?)n!["type"] == type && (status == null || (string?)n["status"] == status)))!;
    public void Send(string line) => p.StandardInput.WriteLine(line);
    /// <summary>
    /// The parameterless WaitForExit after the timed one waits for the asynchronous output handlers
    /// to finish, so the last lines are queued before the exit code is read.
    /// </summary>
    public int Exit(int seconds = 60) { if (!p.WaitForExit(seconds * 1000)) throw new TimeoutException("Processus toujours actif"); p.WaitForExit(); return p.ExitCode; }
    /// <summary>
    /// Kill(true) ends the whole process tree.
    /// </summary>
    public void Dispose() { if (!p.HasExited) p.Kill(true); p.Dispose(); }
}
