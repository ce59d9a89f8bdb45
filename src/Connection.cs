using System.Diagnostics;
using System.Runtime.InteropServices;

// A named file mapping opened by another process (the game or its rF2 plugin).
sealed class Mapping : IDisposable
{
    readonly nint handle; public nint Pointer { get; }
    public Mapping(string name, int size, bool write)
    {
        uint access = write ? 6u : 4u; // FILE_MAP_READ | FILE_MAP_WRITE, or FILE_MAP_READ
        handle = Native.OpenFileMappingW(access, false, name); if (handle == 0) throw new IOException("Mémoire partagée absente : " + name);
        Pointer = Native.MapViewOfFile(handle, access, 0, 0, (nuint)size); if (Pointer == 0) { Native.CloseHandle(handle); throw new IOException("Mémoire partagée illisible : " + name); }
    }
    public void Dispose() { Native.UnmapViewOfFile(Pointer); Native.CloseHandle(handle); }
}
// LMU's frame buffer, read under the game's lock (int waiters, int busy) once the game has signalled an update.
sealed unsafe class Connection : IDisposable
{
    const uint Synchronize = 0x100000, ModifyState = 2;
    readonly int size; readonly Mapping data, lockData; readonly nint update, release;
    static nint Event(string name) { nint e = Native.OpenEventW(Synchronize | ModifyState, false, name); return e != 0 ? e : throw new IOException("Événement LMU absent : " + name); }
    public Connection(int size)
    {
        this.size = size; data = new Mapping("LMU_Data", size, false);
        try { lockData = new Mapping("LMU_SharedMemoryLockData", 8, true); update = Event("LMU_Data_Event"); release = Event("LMU_SharedMemoryLockEvent"); } catch { Dispose(); throw; }
    }
    public byte[]? Read()
    {
        if (Native.WaitForSingleObject(update, 0) != 0) return null;
        int* l = (int*)lockData.Pointer; Interlocked.Increment(ref l[0]); bool owned;
        // The busy flag is taken within a short bounded wait; otherwise this frame is skipped.
        for (var wait = Stopwatch.StartNew(); !(owned = Interlocked.CompareExchange(ref l[1], 1, 0) == 0) && wait.ElapsedMilliseconds < 100;) Native.WaitForSingleObject(release, 10);
        Interlocked.Decrement(ref l[0]); if (!owned) return null;
        try { var bytes = new byte[size]; Marshal.Copy(data.Pointer, bytes, 0, size); return bytes; }
        finally { Volatile.Write(ref l[1], 0); if (Volatile.Read(ref l[0]) > 0) Native.SetEvent(release); }
    }
    public void Dispose() { data?.Dispose(); lockData?.Dispose(); if (update != 0) Native.CloseHandle(update); if (release != 0) Native.CloseHandle(release); }
}
