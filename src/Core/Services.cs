/*
 * Reads the Windows service control manager through advapi32 for two things: a map from process ID
 * to the running services hosted there, and one service's start type, account, display name and
 * active dependents. Each query opens its own manager handle and closes every handle it opens in
 * finally blocks, so callers hold none between calls. Results are read straight from native
 * buffers at fixed offsets that assume 64-bit pointers. Only the PID map is cached: it lives in
 * static fields guarded by one lock and is rebuilt at most every five seconds.
 */
using System.Runtime.InteropServices;

namespace Switchboard.Core;

/// <summary>Service control manager: where Windows keeps what it runs in the background and starts at boot.</summary>
public static class Services
{
    /// <summary>
    /// StartType is the raw dwStartType number, Account is empty when none is set, and Display
    /// falls back to the service key name.
    /// </summary>
    public sealed record Config(int StartType, string Account, string Display);

    /// <summary>
    /// Tick count of the last finished enumeration. Zero means none yet, so the first call always
    /// enumerates.
    /// </summary>
    private static long _at;
    /// <summary>
    /// The last map built. Callers within the five seconds all get this same instance back.
    /// </summary>
    private static Dictionary<int, List<Svc>> _byPid = [];
    private static readonly object Gate = new();

    /// <summary>Every running service, grouped by the program running it. One snapshot of the SCM, cached for five seconds.</summary>
    public static unsafe Dictionary<int, List<Svc>> ByPid()
    {
        // Concurrent callers wait for one enumeration instead of each walking the manager, and the
        // lock keeps _at and _byPid updated together.
        lock (Gate)
        {
            if (Environment.TickCount64 - _at < 5000 && _at != 0) return _byPid;
            var map = new Dictionary<int, List<Svc>>();
            var scm = OpenSCManagerW(null, null, 0x0004);                           // SC_MANAGER_ENUMERATE_SERVICE
            // If the manager cannot be opened, the previous map is returned, which is empty before
            // any success. _at is left alone, so the next call tries again.
            if (scm == 0) return _byPid;
            try
            {
                // resume carries the position from one call to the next. Entries that do not fit
                // in the buffer are fetched by looping.
                int resume = 0, size = 256 << 10;                                   // 262144 bytes
                var buf = (byte*)NativeMemory.Alloc((nuint)size);
                try
                {
                    bool ok;
                    do
                    {
                        // Level 0 asks for process info, type 0x30 covers own-process and
                        // shared-process services, and the returned strings land inside buf.
                        ok = EnumServicesStatusExW(scm, 0, 0x30, /*ACTIVE*/1, buf, size, out _, out var n, ref resume, null);
                        var err = Marshal.GetLastWin32Error();
                        // When more remains, ok is false with error 234, so the returned entries
                        // are read and the loop calls again from resume. Any other failure stops
                        // the walk and keeps what was read.
                        if (!ok && err != 234) break;                               // ERROR_MORE_DATA is expected
                        for (var i = 0; i < n; i++)
                        {
                            // Each entry is two 8-byte string pointers followed by a 36-byte
                            // status block whose process ID sits at offset 28, padded to 56 bytes.
                            var e = buf + i * 56;                                   // ENUM_SERVICE_STATUS_PROCESS
                            // The pointers point into buf, which the next call overwrites, so the
                            // text is copied now.
                            var svc = new string((char*)*(nint*)(e + 0));
                            var disp = new string((char*)*(nint*)(e + 8));
                            var pid = *(int*)(e + 16 + 28);                         // +SERVICE_STATUS process id
                            // A zero PID names no process to group the service under.
                            if (pid == 0) continue;
                            // Services sharing one host process collect in the same list.
                            if (!map.TryGetValue(pid, out var lst)) map[pid] = lst = [];
                            lst.Add(new Svc(svc, disp));
                        }
                    } while (!ok);
                }
                finally { NativeMemory.Free(buf); }
            }
            finally { CloseServiceHandle(scm); }
            _byPid = map;
            _at = Environment.TickCount64;
            return map;
        }
    }

    /// <summary>The boot-time configuration of one service; returns null if it cannot be read.</summary>
    public static unsafe Config? Query(string name)
    {
        var scm = OpenSCManagerW(null, null, 0x0001);                               // SC_MANAGER_CONNECT
        if (scm == 0) return null;
        try
        {
            // The manager handle only needs connect access; query-config access is asked for on
            // the service itself.
            var svc = OpenServiceW(scm, name, 0x0001);                              // SERVICE_QUERY_CONFIG
            if (svc == 0) return null;
            try
            {
                // With no buffer, this call only reports the size needed. Zero or less means the
                // service could not be queried.
                QueryServiceConfigW(svc, null, 0, out var need);
                if (need <= 0) return null;
                var buf = (byte*)NativeMemory.Alloc((nuint)need);
                try
                {
                    if (!QueryServiceConfigW(svc, buf, need, out _)) return null;
                    // Offsets follow the 64-bit QUERY_SERVICE_CONFIGW layout: start type at 4,
                    // account pointer at 48, display-name pointer at 56. The pointers point into
                    // buf, so the strings are copied before it is freed.
                    var start = *(int*)(buf + 4);                                   // dwStartType, the only numeric field we want
                    var account = (char*)*(nint*)(buf + 48);                        // lpServiceStartName
                    var display = (char*)*(nint*)(buf + 56);                        // lpDisplayName
                    return new(start, account == null ? "" : new string(account), display == null ? name : new string(display));
                }
                finally { NativeMemory.Free(buf); }
            }
            finally { CloseServiceHandle(svc); }
        }
        finally { CloseServiceHandle(scm); }
    }

    /// <summary>The account a service runs as, or null if it cannot be read.</summary>
    public static string? Account(string name) => Query(name)?.Account is { Length: > 0 } a ? a : null;

    /// <summary>Services that need this one running before they can start. A service that goes down takes them with it.</summary>
    public static unsafe List<string> Dependents(string name)
    {
        var r = new List<string>();
        var scm = OpenSCManagerW(null, null, 0x0001);                               // SC_MANAGER_CONNECT
        if (scm == 0) return r;
        try
        {
            var svc = OpenServiceW(scm, name, 0x0008);                              // SERVICE_ENUMERATE_DEPENDENTS
            if (svc == 0) return r;
            try
            {
                // State 1 asks for active dependents only. This sizing call reports the bytes
                // needed, and zero means there is nothing to list.
                EnumDependentServicesW(svc, 1, null, 0, out var need, out _);       // ACTIVE: STOPPED ones are not running, nothing to lose
                if (need <= 0) return r;
                var buf = (byte*)NativeMemory.Alloc((nuint)need);                   // ENUM_SERVICE_STATUSW, 48 bytes each
                try
                {
                    if (!EnumDependentServicesW(svc, 1, buf, need, out _, out var n)) return r;
                    // Each 48-byte entry holds the name pointer at 0 and the display-name pointer
                    // at 8, then the status block. Only display names are returned.
                    for (var i = 0; i < n; i++) r.Add(new string((char*)*(nint*)(buf + i * 48 + 8)));  // lpDisplayName
                }
                finally { NativeMemory.Free(buf); }
            }
            finally { CloseServiceHandle(svc); }
        }
        finally { CloseServiceHandle(scm); }
        return r;
    }

    // ---- Win32 ----------------------------------------------------------------------------------------------------

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint OpenSCManagerW(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint OpenServiceW(nint manager, string name, uint access);

    [DllImport("advapi32.dll")]
    public static extern bool CloseServiceHandle(nint h);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static unsafe extern bool EnumServicesStatusExW(nint manager, int level, int type, int state,
                                                           byte* buffer, int size, out int needed, out int returned, ref int resume, string? group);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static unsafe extern bool QueryServiceConfigW(nint service, byte* buffer, int size, out int needed);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern unsafe bool ControlService(nint service, int control, byte* status);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern unsafe bool QueryServiceStatus(nint service, byte* status);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static unsafe extern bool EnumDependentServicesW(nint service, int state, byte* buffer, int size, out int needed, out int returned);
}
