using System.Net;
using System.Runtime.InteropServices;

namespace Switchboard.Core;

/// Reads the kernel's TCP and UDP tables and asks each row which module - which service,
/// which DLL - owns it. A service's own traffic is pinned this way, not guessed at.
public static class IpTables {
	const int V4 = 2, V6 = 23;
	/// <summary>
	/// Table classes for the owner-module forms of the TCP (all states) and UDP tables; these
	/// decide the row layouts read below.
	/// </summary>
	const int TcpOwnerModuleAll = 8, UdpOwnerModule = 2;

	[DllImport("iphlpapi.dll")]
	static extern unsafe uint GetExtendedTcpTable(byte* table, ref int size, bool sort, int family, int tableClass, int reserved);
	[DllImport("iphlpapi.dll")]
	static extern unsafe uint GetExtendedUdpTable(byte* table, ref int size, bool sort, int family, int tableClass, int reserved);
	[DllImport("iphlpapi.dll")]
	static extern unsafe uint GetOwnerModuleFromTcpEntry(byte* row, int infoClass, byte* buffer, ref int size);
	[DllImport("iphlpapi.dll")]
	static extern unsafe uint GetOwnerModuleFromTcp6Entry(byte* row, int infoClass, byte* buffer, ref int size);
	[DllImport("iphlpapi.dll")]
	static extern unsafe uint GetOwnerModuleFromUdpEntry(byte* row, int infoClass, byte* buffer, ref int size);
	[DllImport("iphlpapi.dll")]
	static extern unsafe uint GetOwnerModuleFromUdp6Entry(byte* row, int infoClass, byte* buffer, ref int size);

	/// One of the owner-module lookups, for whichever kind of row is asked about.
	unsafe delegate uint ModuleCall(byte* row, int infoClass, byte* buffer, ref int size);

	public static unsafe List<Sock> Read(Func<int, bool> wantModule) {
		var all = new List<Sock>(512);
		// Row sizes and field offsets follow the owner-module row layouts; a mismatch would shift
		// every field after the first row.
		Table(GetExtendedTcpTable, V4, TcpOwnerModuleAll, 160, row => {
			var s = new Sock { Tcp = true, State = *(int*)row, Local = new IPAddress(*(uint*)(row + 4)),
				LocalPort = Port(row + 8), Remote = new IPAddress(*(uint*)(row + 12)), RemotePort = Port(row + 16),
				Pid = *(int*)(row + 20), Created = Time(row + 24) };
			if (wantModule(s.Pid)) s.Module = Module(GetOwnerModuleFromTcpEntry, row);
			all.Add(s);
		});
		Table(GetExtendedTcpTable, V6, TcpOwnerModuleAll, 192, row => {
			// The scope id sits right after the 16 address bytes.
			var s = new Sock { Tcp = true, V6 = true, Local = V6Address(row, *(uint*)(row + 16)),
				LocalPort = Port(row + 20), Remote = V6Address(row + 24, *(uint*)(row + 40)),
				RemotePort = Port(row + 44), State = *(int*)(row + 48), Pid = *(int*)(row + 52), Created = Time(row + 56) };
			if (wantModule(s.Pid)) s.Module = Module(GetOwnerModuleFromTcp6Entry, row);
			all.Add(s);
		});
		Table(GetExtendedUdpTable, V4, UdpOwnerModule, 160, row => {
			var s = new Sock { Local = new IPAddress(*(uint*)row), LocalPort = Port(row + 4),
				Pid = *(int*)(row + 8), Created = Time(row + 16) };
			if (wantModule(s.Pid)) s.Module = Module(GetOwnerModuleFromUdpEntry, row);
			all.Add(s);
		});
		Table(GetExtendedUdpTable, V6, UdpOwnerModule, 176, row => {
			var s = new Sock { V6 = true, Local = V6Address(row, *(uint*)(row + 16)),
				LocalPort = Port(row + 20), Pid = *(int*)(row + 24), Created = Time(row + 32) };
			if (wantModule(s.Pid)) s.Module = Module(GetOwnerModuleFromUdp6Entry, row);
			all.Add(s);
		});
		// A listening TCP socket has no remote end, and says so in its state;
		// the zeros in its remote fields are the kernel's silence, not a socket at 0.0.0.0.
		foreach (var s in all) if (s.Tcp && s.State == TcpState.Listen) { s.Remote = null; s.RemotePort = 0; }
		return all;
	}

	unsafe delegate void RowReader(byte* row);
	unsafe delegate uint TableCall(byte* table, ref int size, bool sort, int family, int tableClass, int reserved);

	/// Table sizes move between the size probe and the call itself; grow until one fits.
	static unsafe void Table(TableCall call, int family, int tableClass, int rowSize, RowReader read) {
		int size = 0;
		// The first call only probes the size; its result is ignored.
		call(null, ref size, false, family, tableClass, 0);
		for (int tries = 0; tries < 5; tries++) {
			// Slack of 4 KiB is added on each try to absorb rows created between calls; after five
			// too-small tries the table is left unread.
			size += 4096;
			byte* buf = (byte*)NativeMemory.Alloc((nuint)size);
			try {
				uint r = call(buf, ref size, false, family, tableClass, 0);
				// The loop goes on to a larger buffer; the finally block still frees this one.
				if (r == 122) continue;                     // ERROR_INSUFFICIENT_BUFFER
				if (r != 0) return;
				// The row count leads the table, and the rows start at offset 8.
				int n = *(int*)buf;
				for (int i = 0; i < n; i++) read(buf + 8 + i * rowSize);
			} finally { NativeMemory.Free(buf); }
			return;
		}
	}

	/// Ports sit in network byte order, in the high half of their DWORD.
	static unsafe int Port(byte* p) => p[0] << 8 | p[1];

	static unsafe long Time(byte* p) {
		long t = *(long*)p;
		// A zero or negative time means none was recorded, reported as 0.
		if (t <= 0) return 0;
		try { return new DateTimeOffset(DateTime.FromFileTimeUtc(t)).ToUnixTimeMilliseconds(); }
		catch { return 0; }             // something else's 8 bytes, read in our row's clothing
	}

	static unsafe IPAddress V6Address(byte* p, uint scope)
		=> new IPAddress(new ReadOnlySpan<byte>(p, 16), scope) is { IsIPv4MappedToIPv6: true } m
			? m.MapToIPv4() : new IPAddress(new ReadOnlySpan<byte>(p, 16), scope);

	/// The owning module's name: the size is asked for first, then the basic info is read,
	/// whose first field points at the name.
	static unsafe string? Module(ModuleCall call, byte* row) {
		int size = 0;
		call(row, 0, null, ref size);
		// The size is capped at 64 KiB because the buffer is taken from the stack.
		if (size <= 0 || size > 65536) return null;
		byte* buffer = stackalloc byte[size];
		if (call(row, 0, buffer, ref size) != 0) return null;
		// The name pointer refers into the same stack buffer, so the string is copied out before
		// returning.
		char* name = (char*)*(nint*)buffer;
		return name != null ? new string(name) : null;
	}
}
