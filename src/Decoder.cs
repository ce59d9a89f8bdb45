/*
 * Decodes a raw LMU shared-memory frame into an anonymous object meant for JSON serialization,
 * taking every struct size and field offset by name from the layout file. Matches compares the
 * header hashes listed in that layout with the files beside it. Decode takes the player's
 * telemetry record from playerVehicleIdx and then looks for a scoring entry with the same mID;
 * when none is found, every car group is null. Each Decode also builds a key from the critical
 * fields and compares it with the previous call's key, so an instance keeps state between calls
 * and its first Decode always reports a change.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

// Decodes the LMU shared-memory frame with the offsets of the layout file.
sealed class Decoder
{
    /// <summary>
    /// Upper bound on vehicle slots: Decode refuses a larger vehicle count, or a player index at or
    /// beyond it.
    /// </summary>
    const int Cars = 104;
    readonly JsonElement layout; readonly string folder; string? lastKey;
    public bool CriticalChanged { get; private set; }
    /// <summary>
    /// Clone detaches the root element from the parsed JsonDocument so it can be used on its own;
    /// folder is the layout's directory, where Matches looks up header names.
    /// </summary>
    public Decoder(string file) { layout = JsonDocument.Parse(File.ReadAllText(file)).RootElement.Clone(); folder = Path.GetDirectoryName(Path.GetFullPath(file))!; }
    JsonElement Type(string type) => layout.GetProperty("structures").GetProperty(type);
    public int Size(string type) => Type(type).GetProperty("size").GetInt32();
    /// <summary>
    /// GetProperty throws KeyNotFoundException when the layout lacks the structure or the field.
    /// </summary>
    public int Offset(string type, string field) => Type(type).GetProperty("fields").GetProperty(field).GetInt32();
    // Every listed header must exist and have its SHA-256 (hex, case ignored).
    public bool Matches() => layout.GetProperty("headers").EnumerateObject().All(h => File.Exists(Path.Combine(folder, h.Name)) && Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(folder, h.Name)))).Equals(h.Value.GetString(), StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Reads a fixed-width field up to its first zero byte, or the whole width when there is none;
    /// for example "Sarthe" followed by zeros in a 64-byte field gives "Sarthe".
    /// </summary>
    static string Text(byte[] b, int p, int length) { var s = b.AsSpan(p, length); int end = s.IndexOf((byte)0); return Encoding.UTF8.GetString(end < 0 ? s : s[..end]); }
    // JSON cannot hold NaN or infinity: such values become null.
    static double? Num(double x) => double.IsFinite(x) ? x : null;
    public object Decode(byte[] b, string sessionId, long sequence)
    {
        // These local helpers turn field names into absolute byte positions in the frame; Info
        // adds the offset of scoringInfo to that of the field within ScoringInfoV01.
        int Top(string f) => Offset("SharedMemoryLayout", f); int Info(string f) => Top("scoringInfo") + Offset("ScoringInfoV01", f);
        int V(string f) => Offset("VehicleScoringInfoV01", f); int T(string f) => Offset("TelemInfoV01", f); int W(string f) => Offset("TelemWheelV01", f);
        // playerVehicleIdx is read as a single unsigned byte, so index cannot be negative and only
        // its upper bound is checked.
        int count = BitConverter.ToInt32(b, Info("mNumVehicles")), index = b[Top("playerVehicleIdx")], vs = -1;
        if (count < 0 || count > Cars || index >= Cars) throw new IOException("Nombre de véhicules LMU incohérent");
        // Start of the player's telemetry record; with index 1 it lies one TelemInfoV01 size past
        // telemInfo.
        int vt = Top("telemInfo") + index * Size("TelemInfoV01");
        // The telemetry car's mID picks the scoring car; when several hold it, the last one wins.
        int id = BitConverter.ToInt32(b, vt + T("mID")), first = Top("vehScoringInfo"), stride = Size("VehicleScoringInfoV01");
        // Only the first count scoring entries are searched, and only when playerHasVehicle is
        // nonzero; otherwise vs stays -1 and car is false.
        if (b[Top("playerHasVehicle")] != 0) for (int i = 0; i < count; i++) if (BitConverter.ToInt32(b, first + i * stride + V("mID")) == id) vs = first + i * stride;
        bool car = vs >= 0; ulong steam = car ? BitConverter.ToUInt64(b, vs + V("mSteamID")) : 0;
        var session = new { track = Text(b, Info("mTrackName"), 64), number = BitConverter.ToInt32(b, Info("mSession")), startET = Num(BitConverter.ToSingle(b, Info("mStartET"))), elapsedS = Num(BitConverter.ToDouble(b, Info("mCurrentET"))) };
        // A driver is confirmed only when mIsPlayer is 1 and mControl is 0; a Steam ID of 0
        // becomes null, and any other ID is written as a decimal string.
        var driver = car ? new { confirmed = b[vs + V("mIsPlayer")] == 1 && b[vs + V("mControl")] == 0, name = Text(b, vs + V("mDriverName"), 32), steamId = steam == 0 ? null : steam.ToString() } : null;
        var entry = car ? new { slot = BitConverter.ToInt32(b, vs + V("mID")).ToString(), name = Text(b, vs + V("mVehicleName"), 64) } : null;
        // The completed lap count comes from a 16-bit scoring field, while validity comes from the
        // telemetry record's mLapInvalidated byte.
        var lap = car ? new { completed = (int)BitConverter.ToInt16(b, vs + V("mTotalLaps")), valid = b[vt + T("mLapInvalidated")] == 0 } : null;
        // A lap time of zero or below gives null, as does a non-finite one.
        double? Lap(string f) { double x = BitConverter.ToDouble(b, vs + V(f)); return x > 0 ? Num(x) : null; }
        // Four wheel records, each holding its wear and three temperatures stored 8 bytes apart,
        // converted from kelvin to °C: 373.15 gives 100.
        var wheels = Enumerable.Range(0, 4).Select(w => vt + T("mWheel") + w * Size("TelemWheelV01")).Select(o => new { wearRaw = Num(BitConverter.ToDouble(b, o + W("mWear"))), temperatureC = Enumerable.Range(0, 3).Select(j => Num(BitConverter.ToDouble(b, o + W("mTemperature") + j * 8) - 273.15)).ToArray() }).ToArray();
        // Fuel, lap times, wheels and health are left out of the key, so changes to them never
        // raise CriticalChanged; null parts join as empty strings.
        string key = string.Join("\n", session.track, session.number, entry?.slot, driver?.confirmed, driver?.name, driver?.steamId, lap?.completed, lap?.valid);
        CriticalChanged = key != lastKey; lastKey = key;
        return new
        {
            sessionId, sequence, source = new { kind = "lmu" }, session, driver, entry, lap,
            timing = car ? new { lastLapS = Lap("mLastLapTime"), bestLapS = Lap("mBestLapTime") } : null,
            resources = car ? new { fuelL = Num(BitConverter.ToDouble(b, vt + T("mFuel"))), capacityL = Num(BitConverter.ToDouble(b, vt + T("mFuelCapacity"))), virtualEnergy = Num(BitConverter.ToSingle(b, vt + T("mVirtualEnergy"))), wheels } : null,
            health = car ? new { overheating = b[vt + T("mOverheating")] != 0, detached = b[vt + T("mDetached")] != 0, dentSeverity = Enumerable.Range(0, 8).Select(i => (int)b[vt + T("mDentSeverity") + i]).ToArray() } : null,
        };
    }
}
