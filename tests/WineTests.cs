using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

// Publishes the reader and the stand-in for Windows once; the tests below run them under Wine, one after another.
public sealed class Published
{
    public Published()
    {
        // Only Arm64 hosts get win-arm64; every other architecture gets win-x64. Each publish has
        // 600 seconds to finish.
        string rid = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "win-arm64" : "win-x64";
        foreach (var (project, name) in new[] { ("src", "reader"), ("stubs/lmu", "lmu") }) using (var publish = new Proc("dotnet", "publish", project, "-r", rid, "--self-contained", "-o", "publish/" + name)) Assert.Equal(0, publish.Exit(600));
    }
}

public class WineTests : IClassFixture<Published>
{
    static Proc Reader(params string[] args) => Proc.Wine("publish/reader/TeamReader.exe", args);
    static Proc Game(params string[] args) { var game = Proc.Wine("publish/lmu/LmuStandIn.exe", ["native/team-sdk.json", .. args]); if (!args.Contains("--dump")) game.Next(l => l.StartsWith("Substitut")); return game; }

    [Fact]
    public void DecodeFileReadsTheStandInsDumpsAndRefusesAWrongSize()
    {
        // The trailing "/" lets the file names be joined by plain concatenation.
        string dir = Directory.CreateTempSubdirectory().FullName + "/";
        using (var dump = Game("stubs/lmu/scenario.json", "--dump", dir)) Assert.Equal(0, dump.Exit());
        using (var lmu = Reader("native/team-sdk.json", "--decode-file", dir + "capture.bin"))
        {
            var result = lmu.Next("synthetic-decoder-test")["result"]!; Assert.Equal(0, lmu.Exit());
            Assert.Equal("lmu", (string?)result["source"]!["kind"]); Assert.Equal(61.5, (double)result["resources"]!["fuelL"]!); Assert.Equal("Camille Roux", (string?)result["driver"]!["name"]);
        }
        // With the plugin dumps, fuel becomes the rF2 value 61.3 instead of the native 61.5, and
        // wheels are reported as coming from rf2.
        using (var merged = Reader("native/team-sdk.json", "--decode-file", dir + "capture.bin", "--rf2-files", dir + "scoring.bin", dir + "telemetry.bin", dir + "extended.bin"))
        {
            var result = merged.Next("synthetic-decoder-test")["result"]!; Assert.Equal(0, merged.Exit());
            Assert.Equal("lmu+rf2", (string?)result["source"]!["kind"]); Assert.Equal("rf2", (string?)result["source"]!["fieldSources"]!["wheels"]); Assert.Equal(61.3, (double)result["resources"]!["fuelL"]!);
        }
        // scoring.bin has the rF2 scoring size, not the LMU frame size, so the reader reports
        // "unavailable" and exits with code 1.
        using var wrong = Reader("native/team-sdk.json", "--decode-file", dir + "scoring.bin");
        wrong.Next("diagnostic", "unavailable"); Assert.Equal(1, wrong.Exit());
    }

    [Fact]
    public void ChangedHeaderEndsTheReaderWithCode2()
    {
        // h.hpp holds "h2" while the layout lists the hash of "h1", so the header check fails,
        // with code 2.
        using var reader = Reader(Repo.Layouts("h2"), "--probe");
        reader.Next("diagnostic", "sdk-mismatch"); Assert.Equal(2, reader.Exit());
    }

    [Fact]
    public void ProbeTellsWhetherTheGameRuns()
    {
        using (var absent = Reader("native/team-sdk.json", "--probe")) { absent.Next("diagnostic", "unavailable"); Assert.Equal(1, absent.Exit()); }
        using var game = Game("stubs/lmu/scenario.json", "5"); using var probe = Reader("native/team-sdk.json", "--probe");
        probe.Next("diagnostic", "available"); Assert.Equal(0, probe.Exit());
    }

    [Fact]
    public void StreamsMergedSnapshotsUntilStopped()
    {
        using var game = Game("stubs/lmu/scenario.json", "6"); using var reader = Reader("native/team-sdk.json", "--control-stdin");
        reader.Next("diagnostic", "connected"); reader.Next("rf2-diagnostic", "merged");
        var snapshots = Enumerable.Range(0, 5).Select(_ => reader.Next("snapshot")["result"]!).ToList();
        // Sequence numbers start at 1 and rise by one per snapshot.
        Assert.Equal([1L, 2L, 3L, 4L, 5L], snapshots.Select(s => (long)s["sequence"]!));
        // Nothing critical changes, so snapshots are held back to one per 200 ms of the game's clock.
        Assert.True(((double)snapshots[4]["session"]!["elapsedS"]! - (double)snapshots[0]["session"]!["elapsedS"]!) / 4 >= .15);
        Assert.Contains(snapshots, s => (string?)s["source"]!["kind"] == "lmu+rf2" && (string?)s["source"]!["rf2Status"] == "merged" && (double)s["resources"]!["fuelL"]! == 61.3);
        // Slot "7" comes from the scenario's entry.
        Assert.All(snapshots, s => Assert.Equal("7", (string?)s["entry"]!["slot"]));
        // A second reader started beside the first reports "already-running" and exits with code
        // 3.
        using (var second = Reader("native/team-sdk.json")) { second.Next("diagnostic", "already-running"); Assert.Equal(3, second.Exit()); }
        Assert.Equal("Télémétrie interrompue", (string?)reader.Next("diagnostic", "waiting")["message"]);
        reader.Next("rf2-diagnostic", "stale"); reader.Next("diagnostic", "waiting");
        reader.Send("stop"); Assert.Equal(0, reader.Exit());
    }

    [Fact]
    public void ContradictingPluginLeavesTheSnapshotsLmuOnly()
    {
        // Only the rf2 part's track differs, so the plugin's scoring buffer names another track
        // than the LMU frame; the scenario goes through a temp file because Game takes a path.
        var scenario = Repo.Scenario(); scenario["rf2"]!["session"] = new JsonObject { ["track"] = "Autre circuit" };
        string file = Path.GetTempFileName(); File.WriteAllText(file, scenario.ToJsonString());
        using var game = Game(file, "5"); using var reader = Reader("native/team-sdk.json", "--control-stdin");
        Assert.Equal("Tracés rF2 / LMU différents", (string?)reader.Next("rf2-diagnostic", "conflict")["message"]);
        Assert.Equal("lmu", (string?)reader.Next("snapshot")["result"]!["source"]!["kind"]);
        reader.Send("stop"); Assert.Equal(0, reader.Exit());
    }

    [Fact]
    public void PluginOfAnotherHashIsNotOpened()
    {
        // Without the game a mapping that was tried would give "waiting": "plugin-mismatch" means none was.
        using var reader = Reader(Repo.Layouts("h1", r => r["pluginSha256"] = "00"), "--control-stdin");
        // No game is running here, so reaching "plugin-mismatch" rests on the hash alone.
        reader.Next("rf2-diagnostic", "plugin-mismatch"); reader.Send("stop"); Assert.Equal(0, reader.Exit());
    }
}
