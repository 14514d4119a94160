using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Switchboard.Core;

/// <summary>The picture of every process, taken once a second: name, when it started (its identity),
/// the service names it hosts (svchost lives or dies by its service), and everything else – the
/// executable's path, signing and so on – which is pulled in on demand, because reading every service
/// config and every signature every second would be rude to the machine.</summary>
public static class Procs
{
    /// <summary>
    /// These are access-right bits passed to OpenProcess.
    /// </summary>
    public const uint QueryLimited = 0x1000, Terminate = 0x1, Synchronize = 0x100000;

    private sealed record Basic(int Pid, int Parent, int Session, string Name, long Started);

    /// <summary>One full process table: NtQuerySystemInformation(SystemProcessInformation=5),
    /// which hands names over as counted Unicode strings.</summary>
    private static unsafe List<Basic> List()
    {
        var result = new List<Basic>(256);
        const int ClassProcess = 5;
        var size = 1 << 19;
        for (var attempt = 0; attempt < 6; attempt++)
        {
            var buffer = (byte*)NativeMemory.Alloc((nuint)size);
            try
            {
                var status = NtQuerySystemInformation(ClassProcess, buffer, size, out var needed);
                if (status == unchecked((int)0xC0000004))
                {
                    // Grow to at least what the call asked for plus some slack, because processes
                    // can start between this call and the next. Six tries at most; if it still
                    // does not fit, the list comes back empty.
                    size = Math.Max(size * 2, needed + 65536);
                    continue;
                }
                if (status != 0) break;

                var cur = buffer;
                while (true)
                {
                    // Each entry starts with the byte offset to the next one, and 0 marks the last
                    // entry. The offsets below assume the 64-bit layout of the entry.
                    var next = *(int*)cur;
                    var created = *(long*)(cur + 32);
                    var nameLen = *(ushort*)(cur + 56);
                    var nameBuf = *(char**)(cur + 64);
                    var pid = (int)*(long*)(cur + 80);
                    var parent = (int)*(long*)(cur + 88);
                    var session = *(int*)(cur + 100);

                    // Pid 0 is reported with no name, and the null-buffer case is the pid 4 entry.
                    // Name lengths are in bytes, so halve them to get chars.
                    var name = pid == 0 ? "System Idle Process"
                             : (nint)nameBuf == 0 ? "System"
                             : new string(nameBuf, 0, nameLen / 2);
                    // The creation time is a FILETIME: 100 ns ticks counted from 1601, in UTC. A
                    // zero value becomes 0 here, and that 0 is part of the cache key too.
                    var started = created > 0 ? new DateTimeOffset(DateTime.FromFileTimeUtc(created)).ToUnixTimeMilliseconds() : 0;
                    result.Add(new Basic(pid, parent, session, name, started));
                    if (next == 0) break;
                    cur += next;
                }
                break;
            }
            finally { NativeMemory.Free(buffer); }
        }
        return result;
    }

    // Long-lived Proc objects per (pid, start): the grid holds Rows that hold Procs, and the details
    // pane reads plain properties off them, so a Proc must not change underneath. Identity, not just
    // pid, because pids are reused. The cache grows with pid churn and is pruned in All().
    private static readonly Dictionary<(int pid, long started), Proc> Cache = new();
    private static readonly object Gate = new();

    /// <summary>Every process that exists right now, with everything that is cheap to learn. Called
    /// once a second from the poller, so: snapshot – no opens, no disk reads beyond the service list,
    /// which the service manager already has in memory.</summary>
    public static Dictionary<int, Proc> All()
    {
        var raw = List();
        var byPid = Services.ByPid();
        var result = new Dictionary<int, Proc>(raw.Count);
        lock (Gate)
        {
            foreach (var b in raw)
            {
                if (!Cache.TryGetValue((b.Pid, b.Started), out var p))
                {
                    p = new Proc { Pid = b.Pid, ParentPid = b.Parent, Session = b.Session, Name = b.Name, Started = b.Started };
                    Cache[(b.Pid, b.Started)] = p;
                }
                // The service list is refreshed every snapshot even for cached Procs, because a
                // service host can gain or lose services while its identity stays the same.
                p.Services = byPid.TryGetValue(b.Pid, out var s) ? s : [];
                result[b.Pid] = p;
            }
            // Parent chains: a parent named in the same breath (same snapshot, opened before the
            // child) is the honest name for "started by X".
            foreach (var p in result.Values)
                p.ParentName = result.TryGetValue(p.ParentPid, out var par) && par.Started <= p.Started && p.ParentPid != 0
                    ? par.Name : null;
            // Forget records whose process is gone so the cache cannot creep over a week of use.
            if (Cache.Count > raw.Count * 3 + 200)
                foreach (var key in Cache.Keys.Where(k => !result.TryGetValue(k.pid, out var p) || p.Started != k.started).ToList())
                    Cache.Remove(key);
        }
        return result;
    }

    /// <summary>The expensive facts – executable path, who owns it, who runs it, its signature. Done
    /// once per process, when its details are first asked for, then kept. Needs the pane to ask,
    /// because opening a protected process and reading a few kilobytes of version info is fine for
    /// one row and not for five hundred.</summary>
    public static void Detail(Proc p)
    {
        // Locking on the Proc itself lets two panes asking at once do the work once. Detailed is
        // set first, so a failure below is never retried.
        lock (p)
        {
            if (p.Detailed) return;
            p.Detailed = true;
            // Pid 4 has no image file to read, so its facts are filled in by hand.
            if (p.Pid == 0) return;
            if (p.Pid == 4)
            {
                p.Description = "The Windows kernel and its drivers";
                p.User = "SYSTEM";
                p.Publisher = "Microsoft Windows";
                p.Signed = Signed.Yes;
                return;
            }
            var h = OpenProcess(QueryLimited, false, p.Pid);
            if (h is not 0)
            {
                try
                {
                    p.Path = ImagePath(h);
                    p.CommandLine = CommandLine(h);
                    p.User = User(h);
                }
                finally { CloseHandle(h); }
            }
            else
            {
                // Protected or system processes refuse even the limited right. The path usually
                // does not need the handle: it is held by the section object.
                p.Limited = true;
                p.Path = PathWithoutOpening(p.Pid);
            }
            // An elevated service host may refuse everything even with elevation, but the service
            // manager knows who it runs as – which is the honest answer for those.
            if (p.User == null && p.Services.Count > 0)
                p.User = Services.Account(p.Services[0].Name);
            // The publisher falls back to the file's CompanyName only when the signature is valid.
            // An unsigned file's own claim is not shown as its publisher.
            if (p.Path != null)
                try
                {
                    var v = FileVersionInfo.GetVersionInfo(p.Path);
                    p.Description = v.FileDescription?.Trim();
                    var sig = Signature.Check(p.Path);
                    p.Signed = sig.Signed;
                    p.CatalogSigned = sig.Catalog;
                    p.Publisher = sig.Publisher ?? (sig.Signed == Signed.Yes ? v.CompanyName?.Trim() : null);
                }
                catch (Exception e) { Log.Write($"Details of {p.Name}: {e.Message}"); }
        }
    }

    private static unsafe string? ImagePath(nint h)
    {
        var buf = stackalloc char[1024];
        // Size is in chars on input and is overwritten with the written length on success. A path
        // longer than 1024 chars makes the call fail, and then this returns null.
        var size = 1024;
        return QueryFullProcessImageNameW(h, 0, buf, ref size) ? new string(buf, 0, size) : null;
    }

    /// <summary>The full command line, from the target process's PEB. Two reads in the target
    /// (PEB → parameters; parameters → buffer) and one counted string – same answer as
    /// `wmic process get commandline`.</summary>
    private static unsafe string? CommandLine(nint h)
    {
        // The first call only learns the size. Anything empty or over 1 MiB is refused before
        // allocating. Class 60 returns a counted string, with its byte length at offset 0 and its
        // buffer pointer at offset 8.
        NtQueryInformationProcess(h, 60, null, 0, out var info);
        if (info <= 0 || info > 1 << 20) return null;
        var buf = (byte*)NativeMemory.Alloc((nuint)info);
        try
        {
            if (NtQueryInformationProcess(h, 60, buf, info, out _) != 0) return null;
            var len = *(ushort*)buf;
            var text = *(char**)(buf + 8);
            return (nint)text == 0 ? null : new string(text, 0, len / 2).Trim();
        }
        finally { NativeMemory.Free(buf); }
    }

    private static string? User(nint h)
    {
        if (!OpenProcessToken(h, 0x0008 /*TOKEN_QUERY*/, out var token)) return null;
        try
        {
            using var id = new WindowsIdentity(token);
            return id.Name;
        }
        catch { return null; }
        finally { CloseHandle(token); }
    }

    /// <summary>The image path of a process that cannot be opened, asked of the system by pid
    /// (information class 88). The result is a device path (\Device\HarddiskVolume3\…); its device
    /// prefix is mapped back to a drive letter so it reads like every other path here. Unmapped
    /// prefixes are returned whole rather than guessed at.</summary>
    private static unsafe string? PathWithoutOpening(int pid)
    {
        var buffer = (byte*)NativeMemory.AllocZeroed(2048);
        try
        {
            // The request is a pid followed by a counted string (length, max length, buffer) that
            // points at the zeroed 2048-byte buffer. The system writes the byte length back into
            // the request at offset 8.
            var request = stackalloc byte[24];
            *(long*)request = pid;
            *(short*)(request + 8) = 0;
            *(short*)(request + 10) = 2048;
            *(nint*)(request + 16) = (nint)buffer;
            if (NtQuerySystemInformation(88, request, 24, out _) != 0) return null;
            var path = new string((char*)buffer, 0, *(ushort*)(request + 8) / 2);
            if (path.Length == 0) return null;
            // The device map is built lazily and is never rebuilt.
            _devices ??= Devices();
            foreach (var (device, drive) in _devices)
                if (path.StartsWith(device + "\\", StringComparison.OrdinalIgnoreCase))
                    return drive + path[device.Length..];
            return path;
        }
        finally { NativeMemory.Free(buffer); }
    }

    /// <summary>Every local drive letter mapped to its \Device\HarddiskVolumeN prefix. Read once, on
    /// first use, and kept; a drive plugged in later does not match and its paths stay in device form.</summary>
    private static Dictionary<string, string>? _devices;
    private static unsafe Dictionary<string, string> Devices()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var target = stackalloc char[512];
        foreach (var d in DriveInfo.GetDrives())
        {
            var drive = d.Name.TrimEnd('\\');
            // QueryDosDeviceW leaves a double-null-terminated list. new string(char*) stops at the
            // first null, so only the first target is kept.
            if (QueryDosDeviceW(drive, target, 512) > 0)
                map[new string(target)] = drive;
        }
        return map;
    }

    /// <summary>Is the process still the same image we last saw? Used at the moment of block:
    /// the end-process needs the exact pid still to be this one.</summary>
    public static bool StillRunning(int pid, long started) =>
        List().Any(b => b.Pid == pid && Math.Abs(b.Started - started) < 5);

    public static string Text(this Signed s, Proc p) => s switch
    {
        Signed.Yes => p.CatalogSigned ? "Signed (part of Windows)" : "Signed",
        Signed.No => "Not signed",
        _ => p.Limited && p.Path == null ? "Run as administrator to see" : "Not known",
    };

    // ---------------------------------------------------------------------
    //  Interop
    // ---------------------------------------------------------------------

    [DllImport("ntdll.dll")]
    private static extern unsafe int NtQuerySystemInformation(int infoClass, byte* buffer, int size, out int needed);

    [DllImport("ntdll.dll")]
    private static extern unsafe int NtQueryInformationProcess(nint process, int infoClass, byte* buffer, int size, out int needed);

    [DllImport("kernel32.dll", SetLastError = true)] public static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")] public static extern bool CloseHandle(nint h);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern unsafe bool QueryFullProcessImageNameW(nint process, int flags, char* name, ref int size);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern unsafe int QueryDosDeviceW(string device, char* target, int max);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);
}
