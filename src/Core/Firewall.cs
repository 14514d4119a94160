using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Switchboard.Core;

/// Windows Firewall, as its rules are written rather than guessed at.
///
/// The firewall states no verdict anywhere - not on a socket, not on an event - so a flow is
/// judged against the rule set itself. The rules are read out of the policy directly, because
/// the firewall's programming interface cannot be asked which rule a connection hit. A flow
/// matching no allow rule never crossed the boundary there: the operating system discarded it
/// without a word, and it is reported rather than silently misread as sent.
public static class Firewall {
	/// <summary>
	/// Zero until the first read of the policy has finished, so no profile counts as current before
	/// then.
	/// </summary>
	public static int ActiveProfiles => _state?.Active ?? 0;

	static volatile State? _state;
	static long _at;
	static volatile string? _note = "Reading the firewall's rules…";
	public static string? Note => _note;

	sealed class State {
		public int Active; public int Enabled, BlockAll, DefaultAllow;
		public List<Rule> Rules = new();
	}

	sealed class Rule {
		public string Name = ""; public string? App, Service; public int Protocol = 256;
		public bool AnyPort = true; public List<(int, int)> Ports = new();
		public List<string> LocalAddresses = new();
		public int Profiles; public bool Allow; public bool Scoped, DynamicRpc;
	}

	static int _busy;

	/// A full re-read of both policy trees is a few milliseconds, run no more than once a
	/// minute so an idle firewall costs nothing - but never while the capturing is read, which
	/// would draw a flow before its verdict and then move it between the buckets.
	public static void Refresh(bool wait = false) {
		// A read that finished less than a minute ago, on the tick clock, is reused as it stands.
		if (_state != null && Environment.TickCount64 - _at < Fmt.Min) return;
		// Only one reader runs at a time; a second caller either returns at once or, when asked to
		// wait, polls every 50 ms for up to 300 tries (about 15 s) until a first state exists or
		// the running read ends.
		if (Interlocked.Exchange(ref _busy, 1) == 1) {
			for (int t = 0; wait && _state == null && t < 300 && Volatile.Read(ref _busy) == 1; t++)
				Thread.Sleep(50);
			return;
		}
		// COM object activation rides this thread, so it gets the apartment a window expects.
		var thread = new Thread(() => {
			try {
				// The state is swapped in whole, so Judge always sees either the old rule set or
				// the new one, never a half-built list.
				_state = Read();
				_note = null;
			} catch (Exception e) {
				// A failed read keeps the previous state, if there was one, and only the note
				// changes.
				_note = "Windows Firewall could not be read: " + (e.InnerException ?? e).Message;
				Log.Write(_note);
			} finally {
				// The time is stamped on failure too, so a firewall that cannot be read is retried
				// at most once a minute rather than on every call.
				_at = Environment.TickCount64;
				Volatile.Write(ref _busy, 0);
			}
		}) { IsBackground = true, Name = "Switchboard firewall reader" };
		thread.SetApartmentState(ApartmentState.STA);
		thread.Start();
		// Only the first read is waited for; once any state exists the refresh runs behind the
		// caller.
		if (wait && _state == null) thread.Join(15_000);
	}

	static object? Get(object o, string name, params object[] args)
		=> o.GetType().InvokeMember(name, BindingFlags.GetProperty, null, o, args);

	static State Read() {
		// The firewall's programming interface names what is true now: which profiles are
		// current and whether each is on - the one thing the policy records cannot be trusted
		// on alone, since a per-profile switch is written under every one of those profiles.
		var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2")
			?? throw new InvalidOperationException("the firewall's programming interface is missing");
		var fw = Activator.CreateInstance(type)!;
		// Profiles are bit flags: 1 Domain, 2 Private, 4 Public; the mask keeps just those three,
		// so a machine on a private network reports 2.
		var s = new State { Active = Convert.ToInt32(Get(fw, "CurrentProfileTypes")!) & 7 };
		foreach (int p in new[] { FwProfile.Domain, FwProfile.Private, FwProfile.Public }) {
			if (Convert.ToBoolean(Get(fw, "FirewallEnabled", p))) s.Enabled |= p;
			if (Convert.ToBoolean(Get(fw, "BlockAllInboundTraffic", p))) s.BlockAll |= p;
			// A default inbound action of 1 is taken as allow; every other value leaves the
			// profile blocking by default.
			if (Convert.ToInt32(Get(fw, "DefaultInboundAction", p)) == 1) s.DefaultAllow |= p;
		}
		// The COM object is released here, before the registry walk, so it is not held for the
		// rest of the read.
		Marshal.FinalReleaseComObject(fw);
		// Local policy first; machine policy - pushed out of domains and groups - may only add.
		foreach (string key in new[] {
				@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules",
				@"SOFTWARE\Policies\Microsoft\WindowsFirewall\FirewallRules" }) {
			using var root = Registry.LocalMachine.OpenSubKey(key);
			if (root == null) continue;
			foreach (string name in root.GetValueNames()) {
				// Values that are not strings, or rules Parse rejects, are skipped one at a time,
				// so one malformed rule does not stop the read.
				if (root.GetValue(name) is string text && Parse(text) is Rule r) s.Rules.Add(r);
			}
		}
		return s;
	}

	/// A rule arrives as pipe-separated `Key=Value' pairs: the ports as "L4Port", the addresses
	/// as "LA4", the acting principal as "LUOwn". A rule is judged only when nothing about it is
	/// read otherwise - a service's permission set, a WFP condition, or a deferral to another
	/// rule store would each change the verdict, and none is in evidence for this flow.
	static Rule? Parse(string text) {
		var r = new Rule();
		bool active = false, inbound = false, unscoped = false;
		int protocol = -1;
		foreach (var field in text.Split('|')) {
			int eq = field.IndexOf('=');
			// A field with no '=' or an empty key is ignored.
			if (eq <= 0) continue;
			string key = field[..eq], value = field[(eq + 1)..];
			switch (key) {
				case "Action": r.Allow = value.Equals("Allow", StringComparison.OrdinalIgnoreCase); break;
				case "Active": active = value.Equals("TRUE", StringComparison.OrdinalIgnoreCase); break;
				case "Dir": inbound = value.Equals("In", StringComparison.OrdinalIgnoreCase); break;
				// An unparsable protocol leaves 0, which is not 6, 17 or 256, so such a rule is
				// dropped below.
				case "Protocol": int.TryParse(value, out protocol); break;
				// A rule may carry several Profile fields; they are OR-ed together.
				case "Profile": r.Profiles |= value switch {
					"Domain" => FwProfile.Domain, "Private" => FwProfile.Private, "Public" => FwProfile.Public, _ => 0 }; break;
				case "App": r.App = Environment.ExpandEnvironmentVariables(value); break;
				case "Svc": r.Service = value; break;
				case "Name": r.Name = value; break;

				case "LA4":
				case "LA6": r.LocalAddresses.Add(value); break;

				// A rule limited to remote addresses or ports still applies, but only to part of
				// the traffic, and is marked as such.
				case "RA4": case "RA6": case "RA42": case "RA62": case "RPort": case "RPort2_10":
					r.Scoped = true; break;

				// Conditions read as an abstraction rather than the bytes they came from: an
				// application identity, a service's own permission set, an interface, and the
				// named deferrals to another rule store. Each would change the verdict, and a rule
				// carrying one cannot be resolved from here - so it is passed over, never applied.
				case "LUAuth": case "AppPkgId": case "Security": case "LUOwn": case "IF":
				// Only a User deferral withdraws the rule; any other Defer value falls through to
				// default, where it matches neither prefix and is ignored.
				case "Defer" when value.Equals("User", StringComparison.OrdinalIgnoreCase):
					unscoped = true; break;
				default:
					// A WFP condition is an abstraction over bytes we never inspect, so any of
					// them draws the rule out of the resolution rather than read at face value.
					if (key.StartsWith("TTK", StringComparison.Ordinal)) unscoped = true;
					else if (key.StartsWith("LPort", StringComparison.Ordinal)) {
						// A port field with a value that cannot be read still marks the rule as
						// port-bound; with no ranges added, it then matches no port.
						r.AnyPort = false;
						if (value.Equals("RPC", StringComparison.OrdinalIgnoreCase))
							r.DynamicRpc = true;            // the endpoint mapper's own range
						else if (value.Equals("RPC-EPMap", StringComparison.OrdinalIgnoreCase))
							r.Ports.Add((135, 135));
						else if (value.Equals("mDNS", StringComparison.OrdinalIgnoreCase))
							r.Ports.Add((5353, 5353));
						else {
							var range = value.Split('-');
							// "1000-2000" becomes the pair (1000, 2000); a single "80" becomes
							// (80, 80).
							if (range.Length == 2 && int.TryParse(range[0], out int a) && int.TryParse(range[1], out int b))
								r.Ports.Add((a, b));
							else if (int.TryParse(value, out int one)) r.Ports.Add((one, one));
						}
					}
					break;
			}
		}
		// Only active inbound rules with no unresolvable condition are kept.
		if (!active || !inbound || unscoped) return null;
		// No Protocol field means any protocol, written as 256.
		if (protocol == -1) protocol = 256;
		switch (protocol) {
			case 6: case 17: case 256: r.Protocol = protocol; break;
			default: return null;       // a protocol we cannot name, measured or not
		}
		// A rule naming no profile applies to all of them.
		if (r.Profiles == 0) r.Profiles = 7;
		if (string.IsNullOrWhiteSpace(r.App)) r.App = null;
		if (string.IsNullOrWhiteSpace(r.Service)) r.Service = null;
		return r;
	}

	// The names the firewall writes into the policy are almost always abstractions: a localised
	// indirect string, a raw service group, a bare COM or WinRT class identifier, written with
	// no directory path; the same for the rule's grouping, which a group's own member carries
	// inside it as a name and no path at all. Every one is resolved to prose before it reaches
	// a label meant to be read, and an unresolvable one is passed over raw rather than
	// prettified. `SHLoadIndirectString' loads the appropriate resource module on demand once
	// handed the APPMODEL form of the identifier - names are cached here only to avoid that
	// round trip on every flow.
	static readonly Dictionary<string, string> Names = new();

	[DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
	static extern int SHLoadIndirectString(string source, StringBuilder output, int size, nint reserved);

	static string DisplayName(string name) {
		// Only a name beginning with '@' is an indirect string; any other is shown as written.
		if (!name.StartsWith('@')) return name;
		lock (Names) {
			if (Names.TryGetValue(name, out string? known)) return known;
			var b = new StringBuilder(512);
			// A failed or empty load is cached as the raw name too, so it is not asked for again.
			return Names[name] = SHLoadIndirectString(name, b, b.Capacity, 0) == 0 && b.Length > 0
				? b.ToString() : name;
		}
	}

	static bool Covers(string entry, IPAddress a) {
		var dash = entry.Split('-');
		// A range "lo-hi" covers an address only of the same family, compared byte by byte in
		// network order.
		if (dash.Length == 2 && IPAddress.TryParse(dash[0], out var lo) && IPAddress.TryParse(dash[1], out var hi))
			return lo.AddressFamily == a.AddressFamily && Compare(lo, a) <= 0 && Compare(a, hi) <= 0;
		var parts = entry.Split('/');
		if (!IPAddress.TryParse(parts[0], out var net) || net.AddressFamily != a.AddressFamily) return false;
		byte[] n = net.GetAddressBytes(), b = a.GetAddressBytes();
		// No prefix means the whole address must match.
		int bits = n.Length * 8;
		if (parts.Length == 2) {
			if (int.TryParse(parts[1], out var p)) bits = Math.Clamp(p, 0, bits);
			// A dotted-quad mask counts as many bits as it has set.
			else if (IPAddress.TryParse(parts[1], out var mask))
				bits = mask.GetAddressBytes().Sum(x => BitOperations.PopCount(x));
		}
		for (int i = 0; i < n.Length && bits > 0; i++, bits -= 8) {
			// For 20 bits on IPv4: bytes 0 and 1 compare fully, byte 2 with mask 0xF0, and the
			// loop stops before byte 3.
			int m = bits >= 8 ? 0xFF : 0xFF << (8 - bits) & 0xFF;
			if ((n[i] & m) != (b[i] & m)) return false;
		}
		return true;
	}

	static int Compare(IPAddress a, IPAddress b)
		=> a.GetAddressBytes().AsSpan().SequenceCompareTo(b.GetAddressBytes());

	/// Whether the flow falls under the rule: its protocol, its port, and - wherever the rule
	/// speaks of one - its program or its service. -1 is a match that does not pin the program
	/// down, as when a rule gave a service and no executable.
	static int Match(Rule r, Sock s, Proc p) {
		// 6 is TCP and 17 UDP; 256 accepts either.
		if (r.Protocol != 256 && r.Protocol != (s.Tcp ? 6 : 17)) return 0;
		// The endpoint mapper's dynamic range is taken as TCP ports from 49152 upwards.
		if (!r.AnyPort && !r.Ports.Any(v => s.LocalPort >= v.Item1 && s.LocalPort <= v.Item2)
				&& !(r.DynamicRpc && s.Tcp && s.LocalPort >= Recorder.DynamicFrom)) return 0;
		// A rule bound to an address covers a socket bound to one of its addresses; a socket
		// bound to every address is left for the verdict to weigh.
		if (r.LocalAddresses.Count > 0 && !s.Wildcard
				&& !r.LocalAddresses.Any(e => Covers(e, s.Local))) return 0;
		if (r.Service != null) {
			// A service of "*" matches any process hosting at least one service.
			if (r.Service == "*") { if (p.Services.Count == 0) return 0; }
			else if (!p.Services.Any(v => v.Name.Equals(r.Service, StringComparison.OrdinalIgnoreCase)))
				return 0;
		}
		// A rule naming no program matches on its other conditions alone.
		if (r.App == null) return 1;
		if (r.App.Equals("System", StringComparison.OrdinalIgnoreCase))
			return p.IsSystem ? 1 : 0;
		// A system process matches only rules naming "System" or no program at all.
		if (p.IsSystem) return 0;
		// An elevated process withholds its path; the executable's name is the tiebreak then,
		// told apart from "this rule is not the one" so another rule may still decide on theirs.
		if (p.Path == null)
			return Path.GetFileName(r.App).Equals(p.Name, StringComparison.OrdinalIgnoreCase) ? -1 : 0;
		return r.App.Equals(p.Path, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
	}

	public static FwVerdict? Judge(Sock s, Proc p) {
		// Loopback traffic gets no verdict at all.
		if (s.Loopback) return null;
		var state = _state;
		// Before the first read completes, an empty verdict with Known unset is returned.
		if (state == null) return new FwVerdict();
		var v = new FwVerdict { Known = true, Active = state.Active };
		var candidates = state.Rules
			.Select(r => (r, hit: Match(r, s, p)))
			.Where(x => x.hit != 0)
			.ToList();
		var cited = new List<Rule>();
		foreach (int profile in new[] { FwProfile.Domain, FwProfile.Private, FwProfile.Public }) {
			// A profile that is off or blocks all inbound is settled without looking at any rule.
			if ((state.Enabled & profile) == 0) { v.Off |= profile; continue; }
			if ((state.BlockAll & profile) != 0) { v.Blocked |= profile; continue; }
			var there = candidates.Where(x => (x.r.Profiles & profile) != 0).ToList();
			// One rule matching on the nose outranks anything else - including every allow rule,
			// which is how a firewall shuts one program in while a wider rule admits it - and it
			// is told apart from a match that rests on the port alone: that one claimed its place
			// without stating the program, so it must give way to any allow that does.
			if (there.Any(x => !x.r.Allow && x.hit == 1 && (x.r.LocalAddresses.Count == 0 || !s.Wildcard)))
				v.Blocked |= profile;
			else {
				var allows = there.Where(x => x.r.Allow && x.hit == 1).Select(x => x.r).ToList();
				// An allow bound to an address applies outright to a socket bound to one address;
				// for a wildcard socket it only admits through its addresses, counted as Via.
				var scoped = allows.Where(r => r.LocalAddresses.Count == 0 || !s.Wildcard).ToList();
				var via = allows.Except(scoped).ToList();
				// An allow that applies outright beats one admitting only through an address,
				// which beats a name-only match, which beats the profile's default.
				if (scoped.Count > 0) { v.Allowed |= profile; cited.AddRange(scoped); }
				else if (via.Count > 0) { v.Via |= profile; cited.AddRange(via); }
				// A match on the program's name alone cannot settle it, so the verdict is left open.
				else if (there.Any(x => x.r.Allow && x.hit == -1)) v.Unsure |= profile;
				else if ((state.DefaultAllow & profile) != 0) v.Allowed |= profile;
				else v.Blocked |= profile;
			}
		}
		// No rule binds an address of one family to an address of the other, so a socket with no
		// address to bind to is judged as each stack it is shown on would judge it.
		v.Rules = cited.Select(r => DisplayName(r.Name)).Distinct().Take(6).ToList();
		// Scoped is set only when every cited rule is limited by remote address or port.
		v.Scoped = cited.Count > 0 && cited.All(r => r.Scoped);
		if (v.Via != 0)
			v.ViaAddresses = cited.Where(r => r.LocalAddresses.Count > 0)
				.SelectMany(r => r.LocalAddresses).Select(a => a.Split('/')[0])
				.Where(a => IPAddress.TryParse(a, out var ip)
					&& ip.AddressFamily == (s.V6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork))
				.Distinct().Take(4).ToList();
		return v;
	}
}
