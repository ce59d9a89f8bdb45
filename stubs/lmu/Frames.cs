// Stand-in for Le Mans Ultimate and its rF2 shared-memory plugin (not the game): builds their buffers
// from a scenario whose groups mirror the reader's snapshot. The tests compile this file in too.
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;

static class Frames
{
    // The player's car sits at this index in every array, behind one AI car with another mID.
    const int Player = 1;
    public static byte[] Lmu(Decoder l, JsonNode scenario, double t)
    {
        int Top(string f) => l.Offset("SharedMemoryLayout", f); var b = new byte[l.Size("SharedMemoryLayout")];
        b[Top("playerHasVehicle")] = (byte)(Cars(l, scenario, t, b, Top("scoringInfo"), Top("vehScoringInfo"), b, Top("telemInfo")) > Player ? 1 : 0); b[Top("playerVehicleIdx")] = Player;
        return b;
    }
    // Scoring, telemetry and extended buffers of the plugin, from the scenario with its "rf2" part merged over it.
    public static byte[][] Rf2(Decoder l, Decoder r, string version, JsonNode scenario, double t, int counter)
    {
        byte[] s = new byte[r.Size("rF2Scoring")], tm = new byte[r.Size("rF2Telemetry")], e = new byte[r.Offset("rF2Extended", "is64bit") + 1];
        Put(tm, r.Offset("rF2Telemetry", "mNumVehicles"), Cars(l, Over(scenario, scenario["rf2"]), t, s, r.Offset("rF2Scoring", "mScoringInfo"), r.Offset("rF2Scoring", "mVehicles"), tm, r.Offset("rF2Telemetry", "mVehicles")));
        Encoding.UTF8.GetBytes(version).CopyTo(e, r.Offset("rF2Extended", "mVersion")); e[r.Offset("rF2Extended", "is64bit")] = 1;
        foreach (var x in new[] { s, tm, e }) { Put(x, 0, counter); Put(x, 4, counter); }
        return [s, tm, e];
    }
    static JsonNode Over(JsonNode a, JsonNode? b)
    {
        var r = a.DeepClone();
        if (b is JsonObject o) foreach (var (k, v) in o) r[k] = r[k] is JsonObject && v is JsonObject ? Over(r[k]!, v) : v?.DeepClone();
        return r;
    }
    static void Put<T>(byte[] b, int p, T x) where T : struct => MemoryMarshal.Write(b.AsSpan(p), in x);
    static void Text(byte[] b, int p, JsonNode? x, int length) { var y = Encoding.UTF8.GetBytes((string?)x ?? ""); Array.Copy(y, 0, b, p, Math.Min(y.Length, length - 1)); }
    // A null number is written as NaN.
    static double Num(JsonNode? x) => x is null ? double.NaN : (double)x;
    // Writes the session and the cars at the LMU offsets, which rF2's structs share; returns the car count.
    static int Cars(Decoder l, JsonNode sc, double t, byte[] s, int info, int vehicles, byte[] tm, int telem)
    {
        int vs = vehicles, vt = telem; int I(string f) => info + l.Offset("ScoringInfoV01", f); int V(string f) => vs + l.Offset("VehicleScoringInfoV01", f); int T(string f) => vt + l.Offset("TelemInfoV01", f);
        var session = sc["session"]!; var entry = sc["entry"]; int id = entry is null ? 0 : int.Parse((string)entry["slot"]!), count = entry is null ? Player : Player + 1;
        double elapsed = Num(session["elapsedS"]) + t;
        Text(s, I("mTrackName"), session["track"], 64); Put(s, I("mSession"), (int)session["number"]!); Put(s, I("mCurrentET"), elapsed); Put(s, I("mNumVehicles"), count); Put(s, I("mStartET"), (float)Num(session["startET"]));
        Put(s, V("mID"), id + 1); Put(tm, T("mID"), id + 1);
        if (entry is null) return count;
        vs += l.Size("VehicleScoringInfoV01") * Player; vt += l.Size("TelemInfoV01") * Player;
        var (driver, lap, timing, resources, health) = (sc["driver"]!, sc["lap"]!, sc["timing"]!, sc["resources"]!, sc["health"]!);
        Put(s, V("mID"), id); Put(tm, T("mID"), id); Put(tm, T("mElapsedTime"), elapsed);
        Text(s, V("mDriverName"), driver["name"], 32); Text(s, V("mVehicleName"), entry["name"], 64); Put(s, V("mSteamID"), driver["steamId"] is null ? 0UL : ulong.Parse((string)driver["steamId"]!));
        s[V("mIsPlayer")] = 1; s[V("mControl")] = (byte)(sbyte)(int)(driver["control"] ?? 0);
        Put(s, V("mTotalLaps"), (short)(int)lap["completed"]!); tm[T("mLapInvalidated")] = (byte)((bool)lap["valid"]! ? 0 : 1);
        // A null lap time is written as -1, as the game does before a lap is timed.
        Put(s, V("mLastLapTime"), timing["lastLapS"] is null ? -1d : Num(timing["lastLapS"])); Put(s, V("mBestLapTime"), timing["bestLapS"] is null ? -1d : Num(timing["bestLapS"]));
        Put(tm, T("mFuel"), Num(resources["fuelL"])); Put(tm, T("mFuelCapacity"), Num(resources["capacityL"])); Put(tm, T("mVirtualEnergy"), (float)Num(resources["virtualEnergy"]));
        for (int w = 0; w < 4; w++)
        {
            int o = T("mWheel") + w * l.Size("TelemWheelV01"); var wheel = resources["wheels"]![w]!;
            Put(tm, o + l.Offset("TelemWheelV01", "mWear"), Num(wheel["wearRaw"]));
            for (int j = 0; j < 3; j++) Put(tm, o + l.Offset("TelemWheelV01", "mTemperature") + j * 8, Num(wheel["temperatureC"]![j]) + 273.15);
        }
        tm[T("mOverheating")] = (byte)((bool)health["overheating"]! ? 1 : 0); tm[T("mDetached")] = (byte)((bool)health["detached"]! ? 1 : 0);
        for (int i = 0; i < 8; i++) tm[T("mDentSeverity") + i] = (byte)(int)health["dentSeverity"]![i]!;
        return count;
    }
}
