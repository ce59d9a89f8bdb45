/*
 * Runs a telemetry reader that writes one JSON object per line to stdout. Program checks the SDK
 * layout through Decoder, then polls a Connection about every 50 ms and decodes each frame. It
 * emits a snapshot when critical data changed or 200 ms have passed. Rf2Bridge opens three named
 * rF2 mappings, keeps copies whose version markers match, and cross-checks the player's car
 * against the decoded snapshot before overwriting fuel and wheel values. Native declares the
 * kernel32 imports used for shared memory and events. Exit codes are 1 for unsupported or failed,
 * 2 for SDK mismatch, 3 for a second instance and 0 otherwise.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

static class Program
{
    /// <summary>
    /// Every message is an anonymous object with a "type" property, so a consumer can dispatch on
    /// that property.
    /// </summary>
    static void Write(object data) => Console.WriteLine(JsonSerializer.Serialize(data));
    static int Main(string[] args)
    {
        // The UTF8Encoding(false) argument writes no byte order mark, so the first output line
        // starts directly with JSON.
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        if (!OperatingSystem.IsWindows()) { Write(new { type = "diagnostic", status = "unsupported", message = "Windows x64 requis" }); return 1; }
        try
        {
            // Without an argument, the layout is looked up two directories above the executable in
            // a native folder.
            string layout = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "..", "..", "native", "team-sdk.json");
            var sdk = new Decoder(layout);
            // The SDK check runs before any mapping, mutex or loop is set up.
            if (!sdk.Matches()) { Write(new { type = "diagnostic", status = "sdk-mismatch", recoverable = false, message = "En-têtes LMU modifiés : régénérer et vérifier le lecteur avant utilisation" }); return 2; }
            // rf2-layout.json must sit beside the SDK layout file. If the Rf2Bridge constructor
            // throws, the outer catch reports "unavailable" and exits with 1.
            bool stop = false; using var rf2 = new Rf2Bridge(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(layout))!,"rf2-layout.json"), sdk); string? lastRf2Status=null;
            // Emits an rf2-diagnostic only when Status differs from the last one written, so
            // repeated polls with the same status stay silent.
            void RefreshRf2Status() { if (lastRf2Status != rf2.Status) { lastRf2Status = rf2.Status; Write(new { type="rf2-diagnostic", status=rf2.Status, version=rf2.Version, message=rf2.Message }); } }
            // Offline mode. The capture must be exactly SharedMemoryLayout bytes long and is
            // decoded with a fixed session id and sequence 1. With --rf2-files, the next three
            // paths are scoring, telemetry and extended, in that order, and go straight to
            // MergeBytes without Probe.
            if (args.Contains("--decode-file")) { int n = Array.IndexOf(args, "--decode-file"); var b = File.ReadAllBytes(args[n + 1]); if (b.Length != sdk.Size("SharedMemoryLayout")) throw new IOException("Taille de capture incompatible"); var node = JsonSerializer.SerializeToNode(sdk.Decode(b, "decoder-fixture", 1)); int rf = Array.IndexOf(args,"--rf2-files"); if(rf>=0) node=rf2.MergeBytes(node!,File.ReadAllBytes(args[rf+1]),File.ReadAllBytes(args[rf+2]),File.ReadAllBytes(args[rf+3])); Write(new { type = "synthetic-decoder-test", result = node }); return 0; }
            // Opening one Connection and disposing it is the whole availability test. A failure
            // reaches the outer catch and exits with 1.
            if (args.Contains("--probe")) { using var probe = new Connection(sdk.Size("SharedMemoryLayout")); Write(new { type = "diagnostic", status = "available", recoverable = true }); return 0; }
            // The named mutex in the Local namespace allows one reader per session. owned is false
            // when another process holds it.
            using var single = new Mutex(true, "Local\\LanbeFen_TeamReader_v1", out bool owned);
            if (!owned) { Write(new { type = "diagnostic", status = "already-running", message = "Un lecteur NL Project est déjà actif. Fermer l’autre collecteur." }); return 3; }
            // Cancelling the default termination lets the loops end normally, so the using
            // declarations still dispose the mutex, bridge and connection.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop = true; };
            // Only the exact line "stop" ends the loop. End of input or a read error ends the
            // background task and leaves the reader running.
            if (args.Contains("--control-stdin")) _ = Task.Run(() => { try { string? line; while ((line = Console.ReadLine()) != null) if (line == "stop") { Volatile.Write(ref stop, true); break; } } catch { } });
            // The reader stops once this process exits. A bad or unknown pid throws here and exits
            // through the outer catch.
            int p = Array.IndexOf(args, "--parent"); using var parent = p >= 0 ? Process.GetProcessById(int.Parse(args[p + 1])) : null;
            bool Alive() => !Volatile.Read(ref stop) && (parent is null || !parent.HasExited);
            // sequence counts only emitted snapshots. last throttles unchanged output, and pace
            // spaces reads. Lowering priority is attempted, and any failure is ignored.
            string sessionId = Guid.NewGuid().ToString("N"); long sequence = 0; var last = Stopwatch.StartNew(); var pace = Stopwatch.StartNew(); try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal; } catch {}
            // Each pass of the outer loop reconnects after an IOException has been reported as
            // "waiting".
            while (Alive())
            {
                try
                {
                    // The rF2 side is probed once per connection attempt here, and again on every
                    // snapshot through Merge.
                    rf2.Probe(); RefreshRf2Status();
                    // The layout is rechecked before every reconnect, so changed headers stop the
                    // reader with code 2.
                    if (!sdk.Matches()) { Write(new { type = "diagnostic", status = "sdk-mismatch", recoverable = false, message = "SDK modifié depuis le démarrage" }); return 2; }
                    using var conn = new Connection(sdk.Size("SharedMemoryLayout"));
                    Write(new { type = "diagnostic", status = "connected", recoverable = true });
                    var idle = Stopwatch.StartNew();
                    while (Alive())
                    {
                        // pace covers the whole previous iteration. If decoding and writing took
                        // 30 ms, the loop sleeps 20 ms. At 50 ms or more it does not sleep.
                        int wait = 50 - (int)pace.ElapsedMilliseconds; if (wait > 0) Thread.Sleep(wait); pace.Restart();
                        byte[]? bytes = conn.Read();
                        // A null read means no new frame. After 5000 ms without one, the
                        // IOException sends control to the catch, which reports "waiting", sleeps
                        // 2 s and reconnects.
                        if (bytes == null) { if (idle.ElapsedMilliseconds > 5000) throw new IOException("Télémétrie interrompue"); continue; }
                        idle.Restart();
                        // sequence + 1 is passed tentatively. The counter advances only when the
                        // frame is emitted, so skipped frames use no number.
                        var native = sdk.Decode(bytes, sessionId, sequence + 1);
                        // Unchanged frames are dropped until 200 ms have passed, which limits them
                        // to about five per second. Frames where CriticalChanged is true go out at
                        // once.
                        if (!sdk.CriticalChanged && last.ElapsedMilliseconds < 200) continue;
                        last.Restart(); sequence++;
                        // The decoded snapshot must contain a "source" object. rf2Status is read
                        // after Merge, so it reflects the outcome of that merge.
                        var payload=rf2.Merge(native); payload["source"]!["rf2Status"]=rf2.Status; RefreshRf2Status(); Write(new { type = "snapshot", result = payload });
                    }
                }
                catch (IOException exception) { if (!Alive()) break; Write(new { type = "diagnostic", status = "waiting", message = exception.Message, recoverable = true }); Thread.Sleep(2000); }
            }
            // Reached when stop is set, the parent exits, or an IOException arrives after Alive
            // turned false.
            return 0;
        }
        catch (Exception exception) { Write(new { type = "diagnostic", status = "unavailable", message = exception.Message }); return 1; }
    }
}
/// <summary>
/// Status moves through not-configured, waiting, plugin-mismatch, updating, stale, available,
/// conflict and merged. Merge only adds rF2 values while Status is "available".
/// </summary>
sealed class Rf2Bridge : IDisposable
{
    /// <summary>
    /// When the layout file is missing, layout stays default and is never read, because
    /// not-configured short-circuits Probe and Merge. The mappings stay null until Probe opens
    /// them.
    /// </summary>
    readonly JsonElement layout; readonly Decoder sdk; Mapping? scoring, telemetry, extended;
    /// <summary>
    /// These hold the last marker-consistent copies taken by Probe, and Merge reuses them.
    /// </summary>
    byte[]? lastS, lastT, lastE; public string Status { get; private set; } = "waiting"; public string? Message { get; private set; }
    public string? Version { get; private set; }
    /// <summary>
    /// O returns a field offset from the layout JSON. A missing type or field throws
    /// KeyNotFoundException.
    /// </summary>
    int O(string type, string field) => layout.GetProperty("structures").GetProperty(type).GetProperty("fields").GetProperty(field).GetInt32();
    int Size(string type) => layout.GetProperty("structures").GetProperty(type).GetProperty("size").GetInt32();
    /// <summary>
    /// lastAttempt throttles reopening. The version fields start at -1, so the first sample always
    /// counts as a change.
    /// </summary>
    DateTime lastAttempt = DateTime.MinValue, lastChanged = DateTime.MinValue; int versionS = -1, versionT = -1;
    public Rf2Bridge(string file, Decoder native)
    {
        sdk = native;
        if (!File.Exists(file)) { Status = "not-configured"; return; }
        layout = JsonDocument.Parse(File.ReadAllText(file)).RootElement.Clone(); Version = layout.GetProperty("pluginVersion").GetString();
        // Only these fields are compared against SDK offsets. Other fields in the layout are
        // skipped.
        Dictionary<string,string[]> fields = new()
        {
            ["rF2ScoringInfo"]=["mTrackName","mSession","mCurrentET","mStartET","mNumVehicles"],
            ["rF2VehicleScoring"]=["mID","mIsPlayer","mControl","mTotalLaps"],
            ["rF2VehicleTelemetry"]=["mID","mElapsedTime","mFuel","mFuelCapacity","mWheels"],
            ["rF2Wheel"]=["mWear","mTemperature"]
        };
        // Each rF2 structure is paired with its SDK counterpart, and both whole size and listed
        // field offsets must agree.
        foreach ((string rf, string lmu) in new[]{("rF2ScoringInfo","ScoringInfoV01"),("rF2VehicleScoring","VehicleScoringInfoV01"),("rF2VehicleTelemetry","TelemInfoV01"),("rF2Wheel","TelemWheelV01")})
        {
            if (Size(rf) != sdk.Size(lmu)) throw new IOException("Taille rF2 / LMU incompatible : " + rf);
            var layoutFields = layout.GetProperty("structures").GetProperty(rf).GetProperty("fields");
            foreach (var field in layoutFields.EnumerateObject())
            {
                if (!fields[rf].Contains(field.Name)) continue;
                // The rF2 field mWheels corresponds to the SDK field mWheel.
                string lmuField = field.Name == "mWheels" ? "mWheel" : field.Name;
                // A missing SDK field surfaces as an IOException naming the field, like every
                // other layout mismatch.
                try { if (sdk.Offset(lmu, lmuField) != field.Value.GetInt32()) throw new IOException("Préfixe rF2 / LMU incompatible : " + field.Name); } catch (KeyNotFoundException) { throw new IOException("Champ rF2 absent du SDK : " + field.Name); }
            }
        }
        // The 8-byte mSteamID value read later at the SDK offset must lie after the rF2 mExpansion
        // offset and fit inside one rF2VehicleScoring record.
        int ext=O("rF2VehicleScoring","mExpansion"), steam=sdk.Offset("VehicleScoringInfoV01","mSteamID"); if(steam<ext||steam+8>Size("rF2VehicleScoring")) throw new IOException("Extension Steam non vérifiable");
    }
    /// <summary>
    /// Treats the first two ints as version markers and accepts a copy only when they were equal
    /// before copying, are unchanged after it, and match inside the copy. It makes up to 4
    /// attempts, then returns null.
    /// </summary>
    static byte[]? Stable(Mapping map, int length)
    {
        for (int i = 0; i < 4; i++) {
            int first = Marshal.ReadInt32(map.Pointer), second = Marshal.ReadInt32(map.Pointer, 4);
            if (first != second) continue;
            Thread.MemoryBarrier(); var bytes = new byte[length]; Marshal.Copy(map.Pointer, bytes, 0, length); Thread.MemoryBarrier();
            if (first == Marshal.ReadInt32(map.Pointer) && second == Marshal.ReadInt32(map.Pointer,4) && BitConverter.ToInt32(bytes,0)==first && BitConverter.ToInt32(bytes,4)==second) return bytes;
        }
        return null;
    }
    public void Probe()
    {
        if (Status == "not-configured") return;
        try {
            // While closed, reopening is tried at most every 2 s. The plugin file's SHA-256 must
            // match pluginSha256 first, otherwise scoring stays null and the next attempt repeats
            // the hash check. The extended mapping covers bytes up to and including is64bit.
            if (scoring==null) { if (DateTime.UtcNow-lastAttempt < TimeSpan.FromSeconds(2)) return; lastAttempt=DateTime.UtcNow; if (!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(layout.GetProperty("pluginPath").GetString()!))).Equals(layout.GetProperty("pluginSha256").GetString(),StringComparison.OrdinalIgnoreCase)) {Status="plugin-mismatch";return;} scoring=new Mapping(@"$rFactor2SMMP_Scoring$",Size("rF2Scoring"),false); telemetry=new Mapping(@"$rFactor2SMMP_Telemetry$",Size("rF2Telemetry"),false); extended=new Mapping(@"$rFactor2SMMP_Extended$",O("rF2Extended","is64bit")+1,false); }
            lastS = Stable(scoring, Size("rF2Scoring")); lastT = Stable(telemetry!, Size("rF2Telemetry")); lastE = Stable(extended!, O("rF2Extended","is64bit") + 1);
            // "updating" is reported if any one of the three buffers was still being written.
            if (lastS is null || lastT is null || lastE is null) { Status = "updating"; return; }
            // If neither first-int counter changed for more than 2 s, Status is "stale". For
            // example, if the last change was 2.5 s ago, the data counts as stale.
            int s=BitConverter.ToInt32(lastS), t=BitConverter.ToInt32(lastT); if (s!=versionS || t!=versionT) { lastChanged=DateTime.UtcNow; versionS=s; versionT=t; } Status=DateTime.UtcNow-lastChanged>TimeSpan.FromSeconds(2)?"stale":"available"; Message=null;
        } catch (IOException exception) { Message = exception.Message; CloseMappings(); Status = "waiting"; }
    }
    /// <summary>
    /// Returns the serialized native snapshot unchanged unless Status is "available". A failed
    /// check sets Status to "conflict" with the reason as Message.
    /// </summary>
    public JsonNode Merge(object native)
    {
        var result = JsonSerializer.SerializeToNode(native)!;
        Probe(); if (Status != "available" || lastS is null || lastT is null || lastE is null) return result;
        try { return MergeBytes(result,lastS,lastT,lastE); } catch (IOException exception) { Status="conflict"; Message=exception.Message; return result; }
    }
    /// <summary>
    /// Decodes UTF-8 up to the first zero byte within length bytes from p. Without a zero byte, all
    /// length bytes are used.
    /// </summary>
    static string S(byte[] b,int p,int length)=>System.Text.Encoding.UTF8.GetString(b,p,(Array.IndexOf(b,(byte)0,p,length)<0?p+length:Array.IndexOf(b,(byte)0,p,length))-p);
    /// <summary>
    /// Every check throws an IOException with its reason through Require. Fuel and wheel values are
    /// written only after every check passes, so a failure leaves native untouched.
    /// </summary>
    public JsonNode MergeBytes(JsonNode native,byte[] s,byte[] t,byte[] e)
    {
        Require(s.Length==Size("rF2Scoring")&&t.Length==Size("rF2Telemetry")&&e.Length>=O("rF2Extended","is64bit")+1,"Taille rF2 incohérente");
        // The marker check is repeated here because the decode-file path passes raw files that
        // never went through Stable.
        Require(BitConverter.ToInt32(s)==BitConverter.ToInt32(s,4)&&BitConverter.ToInt32(t)==BitConverter.ToInt32(t,4)&&BitConverter.ToInt32(e)==BitConverter.ToInt32(e,4),"Trame rF2 partiellement écrite");
        // The 12-byte mVersion string must equal the layout's pluginVersion, and is64bit must be
        // 1.
        Require(S(e,O("rF2Extended","mVersion"),12)==Version&&e[O("rF2Extended","is64bit")]==1,"Version API rF2 incompatible");
        // An unconfirmed driver returns native as is and does not set Status to "merged".
        var driver=native["driver"]; if(driver is null||driver["confirmed"]?.GetValue<bool>()!=true) return native;
        int scoringInfo=O("rF2Scoring","mScoringInfo");
        int numScoring=BitConverter.ToInt32(s,scoringInfo+O("rF2ScoringInfo","mNumVehicles")), numTel=BitConverter.ToInt32(t,O("rF2Telemetry","mNumVehicles"));
        // Vehicle counts outside 0 to 128 are rejected.
        Require(numScoring>=0&&numScoring<=128&&numTel>=0&&numTel<=128,"Effectif rF2 incohérent");
        Require(S(s,scoringInfo+O("rF2ScoringInfo","mTrackName"),64)==native["session"]!["track"]!.GetValue<string>(),"Tracés rF2 / LMU différents");
        Require(BitConverter.ToInt32(s,scoringInfo+O("rF2ScoringInfo","mSession"))==native["session"]!["number"]!.GetValue<int>(),"Séances rF2 / LMU différentes");
        // startET is compared only when the snapshot has one. It is read as a float and allowed to
        // differ by 0.5 s.
        if(native["session"]!["startET"]!=null) Require(Math.Abs(BitConverter.ToSingle(s,scoringInfo+O("rF2ScoringInfo","mStartET"))-native["session"]!["startET"]!.GetValue<double>())<=.5,"Origines des séances rF2 / LMU différentes");
        double rfElapsed=BitConverter.ToDouble(s,scoringInfo+O("rF2ScoringInfo","mCurrentET"));
        Require(double.IsFinite(rfElapsed)&&Math.Abs(rfElapsed-native["session"]!["elapsedS"]!.GetValue<double>())<=.4,"Horloges rF2 / LMU désalignées");
        // The slot string is parsed as the vehicle ID. The loops do not break, so if an ID occurs
        // twice the last match wins.
        int nativeId=int.Parse(native["entry"]!["slot"]!.GetValue<string>()); int vs=-1,vt=-1;
        // The record offset is the mVehicles offset plus i times the record size, so vehicle 2
        // starts two records past the array start.
        for(int i=0;i<numScoring;i++) { int q=O("rF2Scoring","mVehicles")+i*Size("rF2VehicleScoring"); if(BitConverter.ToInt32(s,q+O("rF2VehicleScoring","mID"))==nativeId) vs=q; }
        for(int i=0;i<numTel;i++) { int q=O("rF2Telemetry","mVehicles")+i*Size("rF2VehicleTelemetry"); if(BitConverter.ToInt32(t,q+O("rF2VehicleTelemetry","mID"))==nativeId) vt=q; }
        Require(vs>=0&&vt>=0,"Véhicule rF2 non associé");
        double elapsed=BitConverter.ToDouble(t,vt+O("rF2VehicleTelemetry","mElapsedTime"));
        Require(double.IsFinite(elapsed)&&Math.Abs(elapsed-native["session"]!["elapsedS"]!.GetValue<double>())<=.4,"Télémétrie rF2 périmée");
        // The matched car must be marked as player (1) with mControl equal to 0.
        Require(s[vs+O("rF2VehicleScoring","mIsPlayer")]==1&&s[vs+O("rF2VehicleScoring","mControl")]==0,"Contrôle local rF2 non confirmé");
        // The 64-bit ID is compared as a decimal string. A missing native ID requires the rF2
        // value to be 0.
        string? nativeSteam=native["driver"]!["steamId"]?.GetValue<string>(); Require(BitConverter.ToUInt64(s,vs+sdk.Offset("VehicleScoringInfoV01","mSteamID")).ToString()==(nativeSteam??"0"),"Conducteurs rF2 / LMU différents");
        // Without an ID, the driver name (32 bytes) and the vehicle name (64 bytes) must match
        // instead, and an empty native driver name fails.
        if(nativeSteam==null) { string nativeDriver=native["driver"]!["name"]!.GetValue<string>(); Require(nativeDriver.Length>0&&S(s,vs+O("rF2VehicleScoring","mDriverName"),32)==nativeDriver,"Pilotes locaux rF2 / LMU différents"); Require(S(s,vs+O("rF2VehicleScoring","mVehicleName"),64)==native["entry"]!["name"]!.GetValue<string>(),"Voitures locales rF2 / LMU différentes"); }
        // Completed laps are read as a 16-bit value.
        Require(BitConverter.ToInt16(s,vs+O("rF2VehicleScoring","mTotalLaps"))==native["lap"]!["completed"]!.GetValue<int>(),"Tours rF2 / LMU désalignés");
        var result=native["resources"]!.AsObject();
        double fuel=BitConverter.ToDouble(t,vt+O("rF2VehicleTelemetry","mFuel")), capacity=BitConverter.ToDouble(t,vt+O("rF2VehicleTelemetry","mFuelCapacity"));
        // Fuel may exceed capacity by up to 1 litre before it is rejected.
        Require(double.IsFinite(fuel)&&double.IsFinite(capacity)&&fuel>=0&&capacity>0&&fuel<=capacity+1,"Carburant rF2 incohérent");
        Require(result["fuelL"]==null||Math.Abs(result["fuelL"]!.GetValue<double>()-fuel)<=.5,"Contradiction carburant rF2 / LMU");
        var wheelValues=new List<(JsonObject Node,double Wear,double[] Temperatures)>();
        for(int wheel=0;wheel<4;wheel++)
        {
            // Each wheel sits one rF2Wheel size further along, so wheel 3 starts three wheel
            // records after mWheels.
            int off=vt+O("rF2VehicleTelemetry","mWheels")+wheel*Size("rF2Wheel"); double wear=BitConverter.ToDouble(t,off+O("rF2Wheel","mWear")); var w=result["wheels"]![wheel]!.AsObject();
            Require(double.IsFinite(wear)&&wear>=0&&wear<=1,"Usure rF2 incohérente"); Require(w["wearRaw"]==null||Math.Abs(w["wearRaw"]!.GetValue<double>()-wear)<=.02,"Contradiction pneu rF2 / LMU");
            // Three doubles 8 bytes apart are converted from Kelvin, so 373.15 becomes 100 °C.
            // Values outside -100 to 500 are rejected.
            double[] temperature=Enumerable.Range(0,3).Select(j=>BitConverter.ToDouble(t,off+O("rF2Wheel","mTemperature")+j*8)-273.15).ToArray(); Require(temperature.All(x=>double.IsFinite(x)&&x>=-100&&x<=500),"Températures rF2 incohérentes");
            wheelValues.Add((w,wear,temperature));
        }
        result["fuelL"]=fuel;result["capacityL"]=capacity;
        foreach((JsonObject w,double wear,double[] temperature) in wheelValues) { w["wearRaw"]=wear; w["temperatureC"]=JsonSerializer.SerializeToNode(temperature); }
        var source=native["source"]!.AsObject();
        // fieldSources tells consumers that only fuel and wheels come from rF2, and the rest stays
        // native.
        source["kind"]="lmu+rf2"; source["rf2Version"]=Version; source["fieldSources"]=new JsonObject {["fuel"]="rf2",["wheels"]="rf2",["driver"]="lmu-native",["virtualEnergy"]="lmu-native",["lapValidity"]="lmu-native",["timing"]="lmu-native",["health"]="lmu-native"};
        Status="merged"; return native;
    }
    /// <summary>
    /// Nulling the mappings makes Probe treat the bridge as closed and retry after its 2 s
    /// throttle.
    /// </summary>
    void CloseMappings() { scoring?.Dispose(); telemetry?.Dispose(); extended?.Dispose(); scoring=telemetry=extended=null; }
    public void Dispose() => CloseMappings(); static void Require(bool ok,string reason) { if(!ok) throw new IOException(reason); }
}
/// <summary>
/// Declarations for kernel32 file-mapping, view, handle and event functions. Those marked
/// SetLastError keep the Win32 error code for retrieval after a failed call.
/// </summary>
static class Native
{
    [DllImport("kernel32", EntryPoint="OpenFileMappingW", CharSet=CharSet.Unicode, SetLastError=true)] public static extern nint OpenFileMappingW(uint access,bool inherit,string name);
    [DllImport("kernel32", EntryPoint="MapViewOfFile", SetLastError=true)] public static extern nint MapViewOfFile(nint map,uint access,uint high,uint low,nuint size);
    [DllImport("kernel32", EntryPoint="UnmapViewOfFile")] public static extern bool UnmapViewOfFile(nint address);
    [DllImport("kernel32", EntryPoint="CloseHandle")] public static extern bool CloseHandle(nint handle);
    [DllImport("kernel32", EntryPoint="OpenEventW", CharSet=CharSet.Unicode, SetLastError=true)] public static extern nint OpenEventW(uint access,bool inherit,string name);
    [DllImport("kernel32", EntryPoint="WaitForSingleObject")] public static extern uint WaitForSingleObject(nint handle,uint milliseconds);
    [DllImport("kernel32", EntryPoint="SetEvent")] public static extern bool SetEvent(nint handle);
}
