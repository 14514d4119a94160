/*
 * Decides whether an executable is signed. It first verifies an embedded Authenticode signature
 * with WinVerifyTrust and reads the publisher name when that succeeds, then falls back to looking
 * the file's hash up in the system security catalogues. Results are cached by path together with
 * the file's last write time. Unknown results, from an unreadable timestamp or an IO or access
 * error, are not cached, so they are retried on the next call.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;

namespace Switchboard.Core;

public static class Signature
{
    /// <summary>
    /// Catalog is true when the signature came from a catalogue; Publisher is only ever filled for
    /// embedded signatures.
    /// </summary>
    public sealed record Result(Signed Signed, bool Catalog, string? Publisher);

    // Keyed on the path, but only trusted while the file has not changed.
    private static readonly ConcurrentDictionary<string, (DateTime modified, Result result)> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// ConcurrentDictionary allows parallel calls; two misses on the same path both read the file,
    /// and the later write wins.
    /// </summary>
    public static Result Check(string path)
    {
        DateTime modified;
        // If the timestamp cannot be read, the file is not opened at all.
        try { modified = File.GetLastWriteTimeUtc(path); }
        catch { return new Result(Signed.Unknown, false, null); }

        // A different write time means the file changed, so the cached result is bypassed.
        if (Cache.TryGetValue(path, out var hit) && hit.modified == modified) return hit.result;

        Result result = Read(path);
        // Unknown is left uncached so that a temporary IO or access failure does not stick.
        if (result.Signed != Signed.Unknown) Cache[path] = (modified, result);
        return result;
    }

    private static Result Read(string path)
    {
        try
        {
            // The catalogue is consulted only when embedded verification returns nonzero.
            // Exceptions other than the two caught below reach the caller of Check.
            if (Embedded(path) == 0) return new Result(Signed.Yes, false, Subject(path));
            if (InCatalog(path)) return new Result(Signed.Yes, true, null);
            return new Result(Signed.No, false, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new Result(Signed.Unknown, false, null);
        }
    }

    // Authenticode signature embedded in the file itself.
    // Returns 0 when the embedded signature verifies.
    private static int Embedded(string path)
    {
        // TrustData can only hold a pointer to this structure, so it is copied into unmanaged
        // memory that lives until the finally block.
        var info = new FileInfoW { Size = Marshal.SizeOf<FileInfoW>(), Path = path };
        IntPtr pinfo = Marshal.AllocHGlobal(info.Size);
        Marshal.StructureToPtr(info, pinfo, false);

        var data = new TrustData
        {
            Size = Marshal.SizeOf<TrustData>(),
            UiChoice = 2,        // WTD_UI_NONE
            Revocation = 0,      // WTD_REVOKE_NONE
            UnionChoice = 1,     // WTD_CHOICE_FILE
            File = pinfo,
            StateAction = 0x1,   // WTD_STATEACTION_VERIFY
            ProvFlags = 0x00001010,
        };

        Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        try
        {
            // The verify call leaves state data behind, which the close call with the same
            // structure releases; only the verify result is returned.
            int result = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            data.StateAction = 0x2;  // WTD_STATEACTION_CLOSE
            WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            return result;
        }
        finally
        {
            // Frees the unmanaged copy of the Path string before the block that holds it.
            Marshal.DestroyStructure<FileInfoW>(pinfo);
            Marshal.FreeHGlobal(pinfo);
        }
    }

    // The publisher's name from the signing certificate, if it can be read.
    private static string? Subject(string path)
    {
        try
        {
            // Failing to read the certificate only loses the publisher name and does not change
            // the signed verdict.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            string? name = cert.GetNameInfo(X509NameType.SimpleName, false);
            return !string.IsNullOrEmpty(name) ? name : null;
        }
        catch
        {
            return null;
        }
    }

    // The security catalogue: how Windows itself ships its own files.
    private static bool InCatalog(string path)
    {
        // Tries a SHA256 context first, then the default algorithm; the first catalogue found
        // returns true.
        foreach (string? algorithm in new[] { "SHA256", null })
        {
            // A context that cannot be acquired skips to the next algorithm before the try, so
            // nothing is released for it.
            if (!CryptCATAdminAcquireContext2(out IntPtr admin, IntPtr.Zero, algorithm, IntPtr.Zero, 0)) continue;
            try
            {
                using SafeFileHandle handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

                // size goes in as the buffer length and comes back as the actual hash length,
                // which the lookup then uses.
                byte[] hash = new byte[64];
                int size = hash.Length;
                // A continue inside the try still runs the finally, so the context is released
                // before the next algorithm.
                if (!CryptCATAdminCalcHashFromFileHandle2(admin, handle, ref size, hash, 0)) continue;

                IntPtr catalog = CryptCATAdminEnumCatalogFromHash(admin, hash, size, 0, IntPtr.Zero);
                if (catalog == IntPtr.Zero) continue;
                // Only whether a catalogue exists matters, so its context is released straight
                // away.
                CryptCATAdminReleaseCatalogContext(admin, catalog, 0);
                return true;
            }
            finally { CryptCATAdminReleaseContext(admin, 0); }
        }
        return false;
    }

    // --- P/Invoke -------------------------------------------------------

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfoW { public int Size; [MarshalAs(UnmanagedType.LPWStr)] public string Path; public IntPtr File; public IntPtr KnownSubject; }

    /// <summary>
    /// Sequential layout passed by ref, so the field order and types must match the native
    /// structure exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public int Size; public IntPtr PolicyCallback; public IntPtr SipClient;
        public int UiChoice; public int Revocation; public int UnionChoice;
        public IntPtr File; public int StateAction;
        public IntPtr StateData, UrlReference; public int ProvFlags, UiContext;
        public IntPtr SignatureSettings;
    }

    /// <summary>
    /// Returns 0 when the signature verifies, which is what Read tests for.
    /// </summary>
    [DllImport("wintrust.dll")]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref TrustData data);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern bool CryptCATAdminAcquireContext2(out IntPtr admin, IntPtr subsystem, string? algorithm, IntPtr policy, int flags);

    [DllImport("wintrust.dll")]
    private static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr admin, SafeFileHandle file, ref int size, byte[] hash, int flags);

    [DllImport("wintrust.dll")]
    private static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr admin, byte[] hash, int size, int flags, IntPtr previous);

    [DllImport("wintrust.dll")]
    private static extern bool CryptCATAdminReleaseCatalogContext(IntPtr admin, IntPtr info, int flags);

    [DllImport("wintrust.dll")]
    private static extern bool CryptCATAdminReleaseContext(IntPtr admin, int flags);
}
