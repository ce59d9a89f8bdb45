using System.Text.Json;
using System.Text.Json.Nodes;

public class DecoderTests
{
    static readonly string Layout = Repo.File("native/team-sdk.json"), Rf2Layout = Repo.File("native/rf2-layout.json");
    /// <summary>
    /// The session id "s" and sequence 1 are fixed here; t only moves the frame's elapsed time.
    /// </summary>
    static JsonNode Native(Decoder d, JsonNode scenario, double t = 0) => JsonSerializer.SerializeToNode(d.Decode(Frames.Lmu(d, scenario, t), "s", 1))!;
    // Merges the plugin's buffers built from the scenario, damaged first when asked, into the native node.
    static JsonNode Merge(JsonNode native, JsonNode scenario, Action<byte[][]>? damage = null)
    {
        var sdk = new Decoder(Layout); var rf2 = new Rf2Bridge(Rf2Layout, sdk); var b = Frames.Rf2(sdk, new Decoder(Rf2Layout), rf2.Version!, scenario, 0, 7);
        damage?.Invoke(b); return rf2.MergeBytes(native, b[0], b[1], b[2]);
    }

    [Fact]
    public void DecodesThePlayerCarBehindAnAiCarAndNullsWithoutIt()
    {
        var scenario = Repo.Scenario(); var n = Native(new Decoder(Layout), scenario);
        foreach (var group in new[] { "session", "entry", "lap", "timing", "resources", "health" }) Assert.True(JsonNode.DeepEquals(scenario[group], n[group]), group);
        // The driver group is checked against a literal because the decoder derives confirmed
        // instead of copying a scenario group.
        Assert.Equal("""{"confirmed":true,"name":"Camille Roux","steamId":"76561190000000042"}""", n["driver"]!.ToJsonString());
        scenario["entry"] = null; n = Native(new Decoder(Layout), scenario);
        Assert.Equal("Circuit de la Sarthe", (string?)n["session"]!["track"]);
        foreach (var group in new[] { "driver", "entry", "lap", "timing", "resources", "health" }) Assert.Null(n[group]);
    }

    /// <summary>
    /// At t 1.5 only the elapsed time moves, and it is not in the key; raising completed to 4
    /// changes the key.
    /// </summary>
    [Fact]
    public void CriticalChangedOnTheFirstFrameAndOnALapChange()
    {
        var d = new Decoder(Layout); var scenario = Repo.Scenario();
        Native(d, scenario); Assert.True(d.CriticalChanged);
        Native(d, scenario, 1.5); Assert.False(d.CriticalChanged);
        scenario["lap"]!["completed"] = 4; Native(d, scenario, 2); Assert.True(d.CriticalChanged);
    }

    /// <summary>
    /// Overwriting h.hpp with "h2" makes the same Decoder fail, so Matches reads the files again on
    /// each call.
    /// </summary>
    [Fact]
    public void MatchesFailsOnceAHeaderChanges()
    {
        Assert.True(new Decoder(Layout).Matches());
        string layout = Repo.Layouts("h1"); var d = new Decoder(layout); Assert.True(d.Matches());
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(layout)!, "h.hpp"), "h2"); Assert.False(d.Matches());
    }

    /// <summary>
    /// 105 is one more than the 104 vehicle slots.
    /// </summary>
    [Fact]
    public void DecodeRefusesAVehicleCountOutOfRange()
    {
        var d = new Decoder(Layout); var b = Frames.Lmu(d, Repo.Scenario(), 0);
        BitConverter.TryWriteBytes(b.AsSpan(d.Offset("SharedMemoryLayout", "scoringInfo") + d.Offset("ScoringInfoV01", "mNumVehicles")), 105);
        Assert.Throws<IOException>(() => d.Decode(b, "s", 1));
    }

    /// <summary>
    /// Changed writes a copy of the rF2 layout with one edit, next to a fresh team layout, and
    /// returns its path.
    /// </summary>
    [Fact]
    public void Rf2BridgeIsOffWithoutItsLayoutAndRefusesOneThatDiffersFromTheSdk()
    {
        var sdk = new Decoder(Layout);
        Assert.Equal("not-configured", new Rf2Bridge(Repo.File("native/absent.json"), sdk).Status);
        string Changed(Action<JsonNode> change) => Path.Combine(Path.GetDirectoryName(Repo.Layouts("h1", change))!, "rf2-layout.json");
        Assert.StartsWith("Taille rF2", Assert.Throws<IOException>(() => new Rf2Bridge(Changed(r => r["structures"]!["rF2Wheel"]!["size"] = 264), sdk)).Message);
        Assert.StartsWith("Préfixe rF2", Assert.Throws<IOException>(() => new Rf2Bridge(Changed(r => r["structures"]!["rF2VehicleTelemetry"]!["fields"]!["mFuel"] = 532), sdk)).Message);
    }

    [Fact]
    public void MergeBytesTakesFuelAndTyresFromRf2()
    {
        var scenario = Repo.Scenario(); var n = Merge(Native(new Decoder(Layout), scenario), scenario);
        Assert.Equal(61.3, (double)n["resources"]!["fuelL"]!);
        Assert.True(JsonNode.DeepEquals(scenario["rf2"]!["resources"]!["wheels"], n["resources"]!["wheels"]));
        Assert.Equal(0.75, (double)n["resources"]!["virtualEnergy"]!);
        Assert.Equal("lmu+rf2", (string?)n["source"]!["kind"]); Assert.Equal("rf2", (string?)n["source"]!["fieldSources"]!["fuel"]);
    }

    /// <summary>
    /// Refusal builds a native node, makes Merge throw, and checks that the node's JSON is
    /// unchanged before returning the message.
    /// </summary>
    [Fact]
    public void MergeBytesRefusesWhatDisagreesAndLeavesTheNodeAsItWas()
    {
        var sdk = new Decoder(Layout);
        string Refusal(Action<JsonNode>? change, Action<byte[][]>? damage = null)
        {
            var scenario = Repo.Scenario(); change?.Invoke(scenario); var n = Native(sdk, scenario); string before = n.ToJsonString();
            var message = Assert.Throws<IOException>(() => Merge(n, scenario, damage)).Message; Assert.Equal(before, n.ToJsonString()); return message;
        }
        // Bumping byte 4 of the telemetry buffer makes its end counter differ from its begin
        // counter.
        Assert.Equal("Trame rF2 partiellement écrite", Refusal(null, b => b[1][4]++));
        Assert.Equal("Version API rF2 incompatible", Refusal(null, b => b[2][8] = (byte)'4'));
        Assert.Equal("Horloges rF2 / LMU désalignées", Refusal(s => s["rf2"]!["session"] = new JsonObject { ["elapsedS"] = 601.0 }));
        Assert.Equal("Contradiction carburant rF2 / LMU", Refusal(s => s["rf2"]!["resources"]!["fuelL"] = 70.0));
        Assert.Equal("Usure rF2 incohérente", Refusal(s => s["rf2"]!["resources"]!["wheels"]![3]!["wearRaw"] = 1.5));
        // A driver the game does not confirm as local is left as it is, without a refusal.
        var unconfirmed = Repo.Scenario(); unconfirmed["driver"]!["control"] = 1; var node = Native(sdk, unconfirmed); string was = node.ToJsonString();
        // Assert.Same shows that MergeBytes returns the very node it was given.
        Assert.Same(node, Merge(node, unconfirmed)); Assert.Equal(was, node.ToJsonString());
    }

    [Fact]
    public void RefusesToRunOutsideWindows()
    {
        // The reader is run on the host through dotnet and must report "unsupported" and exit with
        // code 1.
        using var reader = new Proc("dotnet", Path.Combine(AppContext.BaseDirectory, "TeamReader.dll"));
        Assert.Equal("unsupported", (string?)reader.Next("diagnostic")["status"]); Assert.Equal(1, reader.Exit());
    }
}
