// Stand-in for Le Mans Ultimate and its rF2 shared-memory plugin (not the game): publishes a scenario's
// frames under the game's names, or dumps them to files.
// LmuStandIn <team-sdk.json> <scenario.json> [seconds | --dump DIR]
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

static unsafe class StandIn
{
    [DllImport("kernel32", CharSet = CharSet.Unicode)] static extern nint CreateFileMappingW(nint file, nint security, uint protect, uint high, uint low, string name);
    [DllImport("kernel32")] static extern nint MapViewOfFile(nint map, uint access, uint high, uint low, nuint size);
    [DllImport("kernel32", CharSet = CharSet.Unicode)] static extern nint CreateEventW(nint security, bool manual, bool initial, string name);
    [DllImport("kernel32")] static extern bool SetEvent(nint handle);
    [DllImport("kernel32")] static extern uint WaitForSingleObject(nint handle, uint milliseconds);
    // A page-file mapping (PAGE_READWRITE) viewed read/write.
    static nint Map(string name, int size) { nint p = MapViewOfFile(CreateFileMappingW(-1, 0, 4, 0, (uint)size, name), 6, 0, 0, (nuint)size); return p != 0 ? p : throw new IOException("Création impossible : " + name); }
    static int Main(string[] args)
    {
        var lmu = new Decoder(args[0]); var scenario = JsonNode.Parse(File.ReadAllText(args[1]))!;
        string rf2Layout = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0]))!, "rf2-layout.json"), version = "";
        Decoder? rf2 = File.Exists(rf2Layout) ? new Decoder(rf2Layout) : null;
        if (rf2 != null) version = (string)JsonNode.Parse(File.ReadAllText(rf2Layout))!["pluginVersion"]!;
        string[] names = ["scoring", "telemetry", "extended"];
        if (args.Length > 3 && args[2] == "--dump")
        {
            Directory.CreateDirectory(args[3]); File.WriteAllBytes(Path.Combine(args[3], "capture.bin"), Frames.Lmu(lmu, scenario, 0));
            if (rf2 != null) { var buffers = Frames.Rf2(lmu, rf2, version, scenario, 0, 1); for (int i = 0; i < 3; i++) File.WriteAllBytes(Path.Combine(args[3], names[i] + ".bin"), buffers[i]); }
            return 0;
        }
        double seconds = args.Length > 2 ? double.Parse(args[2], CultureInfo.InvariantCulture) : 30;
        nint data = Map("LMU_Data", lmu.Size("SharedMemoryLayout")), update = CreateEventW(0, false, false, "LMU_Data_Event"), release = CreateEventW(0, false, false, "LMU_SharedMemoryLockEvent");
        int* gameLock = (int*)Map("LMU_SharedMemoryLockData", 8); // int waiters, int busy
        nint[] plugin = rf2 is null ? [] : [Map("$rFactor2SMMP_Scoring$", rf2.Size("rF2Scoring")), Map("$rFactor2SMMP_Telemetry$", rf2.Size("rF2Telemetry")), Map("$rFactor2SMMP_Extended$", rf2.Offset("rF2Extended", "is64bit") + 1)];
        Console.WriteLine($"Substitut LMU actif (pid {Environment.ProcessId}) pour {seconds} s");
        int counter = 0;
        for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(20))
        {
            double t = clock.Elapsed.TotalSeconds; var frame = Frames.Lmu(lmu, scenario, t);
            while (Interlocked.CompareExchange(ref gameLock[1], 1, 0) != 0) WaitForSingleObject(release, 5);
            Marshal.Copy(frame, 0, data, frame.Length); Volatile.Write(ref gameLock[1], 0);
            if (Volatile.Read(ref gameLock[0]) > 0) SetEvent(release);
            SetEvent(update);
            if (rf2 is null) continue;
            // Both version counters are raised around the write: begin first, end last.
            var buffers = Frames.Rf2(lmu, rf2, version, scenario, t, ++counter);
            for (int i = 0; i < 3; i++) { Marshal.WriteInt32(plugin[i], counter); Marshal.Copy(buffers[i], 8, plugin[i] + 8, buffers[i].Length - 8); Marshal.WriteInt32(plugin[i], 4, counter); }
        }
        return 0;
    }
}
