/*
 * Gathers a snapshot of a Windows machine for a game-integrity check and turns it into findings
 * and a plain-text report. The snapshot covers hardware through WMI, local Steam accounts and
 * their ban status, the game install and its console log, Windows usage history, installed
 * software, processes, USB devices, the hosts file and crash events. Run calls each collector in
 * turn. Every collector returns a tree of Dictionary<string, object> and List<object> built with
 * D, and BuildFindings and BuildReport read that tree by fixed key names, so a key renamed in one
 * place must be renamed everywhere. Collectors catch their own exceptions and fall back to empty
 * or default values instead of stopping the scan. The keyword test in Suspicious sets each entry's
 * "bad" flag, and that flag drives the findings and the report counts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using Microsoft.Win32;

/// <summary>
/// Stateless: every method takes its inputs as arguments and returns fresh dictionaries or lists,
/// so the sections can be called in any order except where Run feeds one result into another.
/// </summary>
public static class Scanner
{
	// ---------- helpers ----------
	public static Dictionary<string, object> D(params object[] kv)
	{
		Dictionary<string, object> d = new Dictionary<string, object>();
		// Reads the arguments as key, value pairs, with keys converted to strings. An odd trailing
		// key has no value and is dropped, and a repeated key keeps its last value, so D("a", 1,
		// "b") gives {a: 1}.
		for (int i = 0; i + 1 < kv.Length; i += 2) d[Convert.ToString(kv[i])] = kv[i + 1];
		return d;
	}
	/// <summary>
	/// Gives an empty list that Run uses as a placeholder until the real findings are computed.
	/// </summary>
	public static List<object> L() { return new List<object>(); }

	/// <summary>
	/// These are matched as lowercase substrings of lowercased input, so they must stay lowercase
	/// or they will never match.
	/// </summary>
	public static readonly string[] CheatKeys = new string[] {
		"aimware","neverlose","gamesense","onetap","interium","osiris","fatality","primordial",
		"pandora","legendware","ev0lve","nixware","memesense","exloader","skeet","aimbot",
		"wallhack","triggerbot","bhop","cheat","hack","inject","nullware","midnight","phantom"
	};

	public static bool Suspicious(string s)
	{
		if (string.IsNullOrEmpty(s)) return false;
		// Any keyword appearing anywhere inside the text counts, including inside a longer word.
		// Null or empty text is never suspicious.
		string l = s.ToLowerInvariant();
		foreach (string k in CheatKeys) if (l.Contains(k)) return true;
		return false;
	}

	public static string Iso(DateTime dt)
	{
		// Fixed-width invariant format with no time zone. Because every part is zero-padded,
		// ordinal string order equals time order, and the descending sorts below rely on that.
		try { return dt.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture); }
		catch { return ""; }
	}

	// native query for exact registry last-write time
	[DllImport("advapi32.dll", EntryPoint = "RegQueryInfoKeyW", CharSet = CharSet.Unicode)]
	private static extern int RegQueryInfoKey(SafeHandle hKey, IntPtr lpClass, IntPtr lpcbClass, IntPtr lpReserved,
		out int lpcSubKeys, out int lpcbMaxSubKeyLen, out int lpcbMaxClassLen, out int lpcValues,
		out int lpcbMaxValueNameLen, out int lpcbMaxValueLen, out int lpcbSecurityDescriptor, out long lpftLastWriteTime);

	// ---------- registry helpers ----------
	private static string RegStr(RegistryKey root, string path, string name)
	{
		// Returns null for a missing key, a missing value or any exception such as denied access.
		// Non-string values come back through Convert.ToString.
		try
		{
			using (RegistryKey k = root.OpenSubKey(path))
			{
				if (k == null) return null;
				object v = k.GetValue(name);
				return v == null ? null : Convert.ToString(v);
			}
		}
		catch { return null; }
	}
	/// <summary>
	/// Same lookup as RegStr but hands back the raw stored object, for example a byte array,
	/// without converting it.
	/// </summary>
	private static object RegVal(RegistryKey root, string path, string name)
	{
		try
		{
			using (RegistryKey k = root.OpenSubKey(path))
			{
				if (k == null) return null;
				return k.GetValue(name);
			}
		}
		catch { return null; }
	}

	public static bool IsAdmin()
	{
		try
		{
			// Asks whether the current process token is in the Administrators role. Under UAC this
			// is false unless the process runs elevated.
			using (WindowsIdentity id = WindowsIdentity.GetCurrent())
			{
				WindowsPrincipal p = new WindowsPrincipal(id);
				return p.IsInRole(WindowsBuiltInRole.Administrator);
			}
		}
		catch { return false; }
	}

	// ---------- system ----------
	private static string Wmi(string cls, string prop)
	{
		// Returns the first non-null value of the property from the query results, or an empty
		// string when there are no results or the query fails.
		try
		{
			using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT " + prop + " FROM " + cls))
			{
				foreach (ManagementObject o in s.Get())
				{
					object v = o[prop];
					if (v != null) return Convert.ToString(v);
				}
			}
		}
		catch { }
		return "";
	}

	private static List<string> WmiList(string cls, string prop)
	{
		// Keeps non-blank values in enumeration order and skips exact duplicates. The comparison
		// is case-sensitive, so values that differ only in case are both kept.
		List<string> list = new List<string>();
		try
		{
			using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT " + prop + " FROM " + cls))
			{
				foreach (ManagementObject o in s.Get())
				{
					object v = o[prop];
					if (v == null) continue;
					string str = Convert.ToString(v);
					if (!string.IsNullOrWhiteSpace(str) && !list.Contains(str)) list.Add(str);
				}
			}
		}
		catch { }
		return list;
	}

	private static Dictionary<string, object> SystemInfo()
	{
		string os = "";
		string build = "";
		string uptime = "";
		try
		{
			// Only the first operating system instance is read, because the loop breaks after one
			// pass.
			using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Caption,Version,BuildNumber,LastBootUpTime FROM Win32_OperatingSystem"))
			{
				foreach (ManagementObject o in s.Get())
				{
					os = Convert.ToString(o["Caption"]);
					build = Convert.ToString(o["BuildNumber"]);
					try
					{
						DateTime boot = ManagementDateTimeConverter.ToDateTime(Convert.ToString(o["LastBootUpTime"]));
						TimeSpan up = DateTime.Now - boot;
						// Total hours rather than the hour component, so 27 hours and 5 minutes
						// since boot reads 27 h 5 min instead of wrapping to 3 h.
						uptime = string.Format("{0} ч {1} мин", (int)up.TotalHours, up.Minutes);
					}
					catch { }
					break;
				}
			}
		}
		catch { }
		// Drops the ten-character "Microsoft " prefix from the caption, so "Microsoft Windows 11
		// Pro" becomes "Windows 11 Pro".
		if (os.StartsWith("Microsoft ")) os = os.Substring(10);
		if (!string.IsNullOrEmpty(build)) os = os + " (" + build + ")";

		string cpu = Wmi("Win32_Processor", "Name");
		// WMI processor names can carry padding spaces; runs of whitespace collapse to one space.
		cpu = Regex.Replace(cpu, "\\s+", " ").Trim();

		List<string> gpus = WmiList("Win32_VideoController", "Name");
		// Prefers the first adapter whose name lacks "basic" in any case, then falls back to the
		// first adapter of any kind, then to a dash.
		string gpu = gpus.FirstOrDefault(g => g.IndexOf("basic", StringComparison.OrdinalIgnoreCase) < 0);
		if (string.IsNullOrEmpty(gpu) && gpus.Count > 0) gpu = gpus[0];
		if (string.IsNullOrEmpty(gpu)) gpu = "—";

		string ramHuman = "";
		try
		{
			string rtot = Wmi("Win32_ComputerSystem", "TotalPhysicalMemory");
			long ramBytes;
			// Requires a positive byte count. For example, 17179869184 bytes divided by 1024³
			// gives 16.0, which prints as "16". The invariant culture keeps the decimal separator
			// a dot.
			if (long.TryParse(rtot, out ramBytes) && ramBytes > 0)
			{
				double gb = Math.Round(ramBytes / (1024.0 * 1024.0 * 1024.0), 1);
				ramHuman = gb.ToString(CultureInfo.InvariantCulture) + " ГБ";
			}
		}
		catch { }

		string model = Wmi("Win32_ComputerSystem", "Model") + " " + Wmi("Win32_ComputerSystem", "Manufacturer");
		// Model and manufacturer are joined so one regex can spot hypervisor names in either
		// field. The resulting vm flag is later passed to SecurityInfo through Run.
		bool vm = Regex.IsMatch(model, "virtual|vmware|vbox|hyper-v|qemu|xen|bochs", RegexOptions.IgnoreCase);

		string machine = Environment.MachineName;
		string user = Environment.UserName;
		string domain = "";
		try { domain = Environment.UserDomainName; } catch { }
		string arch = Environment.Is64BitOperatingSystem ? "x64" : "x86";
		string kernel = ""; try { kernel = Environment.OSVersion.Version.ToString(); } catch { }
		// The kernel string combines the runtime OS version with the WMI build when both exist, or
		// falls back to the build alone.
		if (!string.IsNullOrEmpty(build) && !string.IsNullOrEmpty(kernel)) kernel += " (build " + build + ")";
		else if (!string.IsNullOrEmpty(build)) kernel = "build " + build;
		string session = "";
		try { int sid = Process.GetCurrentProcess().SessionId; session = sid.ToString(CultureInfo.InvariantCulture); } catch { }
		string logon = "";
		try
		{
			// TickCount is a signed int of milliseconds since start. Masking with int.MaxValue
			// clears the sign bit, so FromMilliseconds always gets a non-negative value. The
			// "logon" text is this start time, computed by subtracting that span from now.
			long tick = Environment.TickCount & int.MaxValue;
			TimeSpan up = TimeSpan.FromMilliseconds(tick);
			DateTime bootTime = DateTime.Now.Subtract(up);
			logon = bootTime.ToString("dd.MM.yyyy HH:mm");
		}
		catch { }

		// Empty values become "Windows" or "-" here, so the report never prints a blank for these
		// fields. uptime, domain and logon can still be empty.
		return D("os", string.IsNullOrEmpty(os) ? "Windows" : os, "cpu", string.IsNullOrEmpty(cpu) ? "-" : cpu,
			"gpu", gpu, "ram", string.IsNullOrEmpty(ramHuman) ? "-" : ramHuman, "uptime", uptime,
			"vm", vm, "model", model.Trim(),
			"machine", string.IsNullOrEmpty(machine) ? "-" : machine,
			"user", string.IsNullOrEmpty(user) ? "-" : user,
			"domain", domain, "arch", arch,
			"kernel", string.IsNullOrEmpty(kernel) ? "-" : kernel,
			"session", string.IsNullOrEmpty(session) ? "-" : session,
			"logon", logon);
	}

	// ---------- steam ----------
	private static string FindSteam()
	{
		// Lookup order: the per-user SteamPath value, then the 32-bit registry view under HKLM,
		// then the native HKLM key, then fixed folder guesses. A registry value counts only if the
		// folder exists. Forward slashes are normalised to backslashes.
		string p = RegStr(Registry.CurrentUser, @"Software\Valve\Steam", "SteamPath");
		if (!string.IsNullOrEmpty(p) && Directory.Exists(p)) return p.Replace('/', '\\');
		p = RegStr(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath");
		if (!string.IsNullOrEmpty(p) && Directory.Exists(p)) return p.Replace('/', '\\');
		p = RegStr(Registry.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath");
		if (!string.IsNullOrEmpty(p) && Directory.Exists(p)) return p.Replace('/', '\\');
		string[] guesses = new string[] { @"C:\Program Files (x86)\Steam", @"C:\Program Files\Steam", @"D:\Steam", @"E:\Steam" };
		foreach (string g in guesses) if (Directory.Exists(g)) return g;
		return "";
	}

	private static string VdfValue(string body, string key)
	{
		// Finds the first quoted "key" "value" pair anywhere in the text, ignoring case. Returns
		// null when the key is absent. The value stops at the first double quote.
		Match m = Regex.Match(body, "\"" + Regex.Escape(key) + "\"\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
		if (!m.Success) return null;
		return m.Groups[1].Value;
	}

	private static List<object> SteamAccounts(string steam)
	{
		List<object> list = new List<object>();
		if (string.IsNullOrEmpty(steam)) return list;
		string loginusers = Path.Combine(steam, "config", "loginusers.vdf");
		if (!File.Exists(loginusers)) return list;
		string body;
		try { body = File.ReadAllText(loginusers); } catch { return list; }
		// Each account block is a quoted 17-digit ID followed by a brace block with no nested
		// braces. Singleline lets the block span lines.
		MatchCollection blocks = Regex.Matches(body, "\"(\\d{17})\"\\s*\\{([^{}]*)\\}", RegexOptions.Singleline);
		foreach (Match m in blocks)
		{
			string steamId = m.Groups[1].Value;
			string inner = m.Groups[2].Value;
			string account = VdfValue(inner, "AccountName");
			string persona = VdfValue(inner, "PersonaName");
			string ts = VdfValue(inner, "Timestamp");
			string recent = VdfValue(inner, "MostRecent");
			DateTime dt = DateTime.MinValue;
			long ts64;
			// Timestamp holds Unix seconds. Zero, a missing value or unparseable text leaves
			// MinValue, which is reported as an empty lastLogin.
			if (long.TryParse(ts, out ts64) && ts64 > 0)
			{
				try { dt = DateTimeOffset.FromUnixTimeSeconds(ts64).LocalDateTime; }
				catch { }
			}
			// The persona falls back to the account name when PersonaName is empty.
			list.Add(D("account", string.IsNullOrEmpty(account) ? "—" : account,
				"persona", string.IsNullOrEmpty(persona) ? account : persona,
				"steamId", steamId,
				"lastLogin", dt == DateTime.MinValue ? "" : Iso(dt),
				"mostRecent", recent == "1",
				"avatar", ""));
		}
		// sort: most recent first, then latest login
		list.Sort(delegate(object a, object b)
		{
			Dictionary<string, object> da = (Dictionary<string, object>)a;
			Dictionary<string, object> db = (Dictionary<string, object>)b;
			bool ra = Convert.ToBoolean(da["mostRecent"]);
			bool rb = Convert.ToBoolean(db["mostRecent"]);
			// Accounts marked MostRecent sort first. Ties compare the ISO lastLogin strings in
			// reverse, so newer logins come earlier and accounts with an empty lastLogin sort
			// last.
			if (ra != rb) return ra ? -1 : 1;
			return string.CompareOrdinal(Convert.ToString(db["lastLogin"]), Convert.ToString(da["lastLogin"]));
		});
		return list;
	}

	// Steam addresses come from STEAM_API_BASE / STEAM_COMMUNITY_BASE, read on every request;
	// unset means the real servers.
	private static string SteamApi() { return Environment.GetEnvironmentVariable("STEAM_API_BASE") ?? "https://api.steampowered.com"; }
	/// <summary>
	/// A set but empty variable is used as is, because only null falls back.
	/// </summary>
	private static string SteamCommunity() { return Environment.GetEnvironmentVariable("STEAM_COMMUNITY_BASE") ?? "https://steamcommunity.com"; }

	public static Dictionary<string, object> QueryBans(string steamId, string apiKey)
	{
		// Default result, returned unchanged in shape when nothing can be fetched. The XML path
		// may add avatar, persona and failed keys to it.
		Dictionary<string, object> res = D("vac", false, "vacCount", 0, "gameBan", false, "gameBanCount", 0,
			"communityBan", false, "tradeBan", false, "note", "");
		// Without an ID no request is made and the result carries only a note. It is not marked
		// failed, so callers treat it as checked.
		if (string.IsNullOrEmpty(steamId)) { res["note"] = "SteamID64 не найден"; return res; }
		try
		{
			// Sets TLS 1.2 on the process-wide ServicePointManager, which affects every later
			// WebClient request in the process as well.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			// The Web API is tried only when a key is given. Otherwise, or when the response has
			// no player, control falls through to the community XML request.
			if (!string.IsNullOrEmpty(apiKey))
			{
				string url = SteamApi() + "/ISteamUser/GetPlayerBans/v1/?key=" +
					Uri.EscapeDataString(apiKey) + "&steamids=" + Uri.EscapeDataString(steamId);
				using (WebClient wc = new WebClient())
				{
					wc.Encoding = Encoding.UTF8;
					wc.Headers[HttpRequestHeader.UserAgent] = "ValorChecker/3.0";
					string json = wc.DownloadString(url);
					JavaScriptSerializer ser = new JavaScriptSerializer();
					// JavaScriptSerializer returns JSON objects as Dictionary<string, object> and
					// arrays as an IList, which is why the casts below use those types.
					Dictionary<string, object> root = ser.Deserialize<Dictionary<string, object>>(json);
					if (root != null && root.ContainsKey("players"))
					{
						System.Collections.IList ls = root["players"] as System.Collections.IList;
						// Only the first player is read, because exactly one ID was requested.
						if (ls != null && ls.Count > 0)
						{
							Dictionary<string, object> p = ls[0] as Dictionary<string, object>;
							if (p != null)
							{
								res["vac"] = ToBool(p, "VACBanned");
								res["vacCount"] = ToInt(p, "NumberOfVACBans");
								// The boolean is derived from the count because the response
								// carries a number of game bans, not a flag.
								res["gameBan"] = ToInt(p, "NumberOfGameBans") > 0;
								res["gameBanCount"] = ToInt(p, "NumberOfGameBans");
								res["communityBan"] = ToBool(p, "CommunityBanned");
								// ToBool is true only for a bool, "1" or "true", so the texts
								// "probation" and "banned" are tested separately, as in the XML path.
								res["tradeBan"] = ToBool(p, "EconomyBan") || Convert.ToString(Get(p, "EconomyBan")) == "probation" ||
									Convert.ToString(Get(p, "EconomyBan")) == "banned";
								res["note"] = "Steam Web API · VAC: " + res["vacCount"] + ", Game Ban: " + res["gameBanCount"];
								// Returning here skips the XML request, so the avatar and persona
								// keys are never set on this path.
								return res;
							}
						}
					}
				}
			}
		}
		catch (Exception e) { res["note"] = "API: " + e.Message; }

		try
		{
			// Reached when there is no key, when the API gave no usable player, or after an API
			// exception whose message is already in the note.
			string url = SteamCommunity() + "/profiles/" + Uri.EscapeDataString(steamId) + "/?xml=1";
			using (WebClient wc = new WebClient())
			{
				wc.Encoding = Encoding.UTF8;
				wc.Headers[HttpRequestHeader.UserAgent] = "ValorChecker/3.0";
				string xml = wc.DownloadString(url);
				XDocument doc = XDocument.Parse(xml);
				// Takes the first element with that name anywhere in the document, or null when it
				// is absent.
				Func<string, string> val = n =>
				{
					XElement e = doc.Descendants(n).FirstOrDefault();
					return e != null ? e.Value : null;
				};
				string vac = val("vacBanned");
				string vacCount = val("numberOfVACBans");
				string gameBans = val("numberOfGameBans");
				string econ = val("economyBan");
				string community = val("communityBanned");
				// Flags count only when the text is exactly "1". Counts that are missing or not
				// numeric become 0 through ParseInt.
				res["vac"] = vac == "1";
				res["vacCount"] = ParseInt(vacCount);
				res["gameBanCount"] = ParseInt(gameBans);
				res["gameBan"] = ParseInt(gameBans) > 0;
				res["communityBan"] = community == "1";
				res["tradeBan"] = econ == "probation" || econ == "banned";
				res["note"] = "Steam Community XML · VAC: " + res["vacCount"] + ", Game Ban: " + res["gameBanCount"];
				string avatar = val("avatarFull");
				// The avatar and persona keys exist only when this request succeeded with
				// non-empty values. Callers test for them with ContainsKey or Get.
				if (!string.IsNullOrEmpty(avatar)) res["avatar"] = avatar;
				string persona = val("steamID");
				if (!string.IsNullOrEmpty(persona)) res["persona"] = persona;
				return res;
			}
		}
		catch (Exception e)
		{
			// Keeps an earlier API error note instead of overwriting it, so the first failure is
			// the one shown.
			if (string.IsNullOrEmpty(Convert.ToString(res["note"])))
				res["note"] = "Steam: " + e.Message;
			// Steam did not answer, so the zeroed bans are not a result.
			res["failed"] = true;
		}
		return res;
	}

	private static object Get(Dictionary<string, object> d, string k)
	{
		object v;
		// Returns null for a missing key instead of throwing.
		return d.TryGetValue(k, out v) ? v : null;
	}
	private static bool ToBool(Dictionary<string, object> d, string k)
	{
		object v = Get(d, k);
		if (v == null) return false;
		if (v is bool) return (bool)v;
		// Accepts a real bool, the text "1", or "true" in any case. Anything else, including null,
		// is false.
		return Convert.ToString(v) == "1" || Convert.ToString(v).Equals("true", StringComparison.OrdinalIgnoreCase);
	}
	private static int ToInt(Dictionary<string, object> d, string k) { return ParseInt(Convert.ToString(Get(d, k))); }
	private static int ParseInt(string s)
	{
		int v;
		// Null, empty or unparseable text gives 0, so absent counts read as zero.
		return int.TryParse(s, out v) ? v : 0;
	}

	private static Dictionary<string, object> SteamInfo(string apiKey, bool full)
	{
		string steam = FindSteam();
		List<object> accounts = SteamAccounts(steam);
		// The first account after SteamAccounts' sort is used, which is the MostRecent one when
		// there is one, otherwise the latest login.
		object selected = accounts.Count > 0 ? accounts[0] : null;
		Dictionary<string, object> bans = null;
		bool checkedBans = false;
		if (selected != null && full)
		{
			Dictionary<string, object> sel = (Dictionary<string, object>)selected;
			string steamId = Convert.ToString(sel["steamId"]);
			bans = QueryBans(steamId, apiKey);
			// "checked" is true whenever QueryBans did not add the failed key, including when the
			// API or XML path returned normally.
			checkedBans = !bans.ContainsKey("failed");
			string av = Convert.ToString(Get(bans, "avatar"));
			// The selected dictionary is the same object that sits in the accounts list, so the
			// avatar shows up in both.
			if (!string.IsNullOrEmpty(av)) sel["avatar"] = av;
		}
		// Without full mode or an account, zeroed bans are returned and "checked" stays false. It is
		// also false when Steam did not answer the query.
		if (bans == null)
			bans = D("vac", false, "vacCount", 0, "gameBan", false, "gameBanCount", 0,
				"communityBan", false, "tradeBan", false, "note", "");
		return D("path", steam, "accounts", accounts, "selected", selected, "bans", bans, "checked", checkedBans);
	}

	// ---------- counter-strike 2 ----------
	private static List<string> SteamLibraries(string steam)
	{
		List<string> libs = new List<string>();
		if (string.IsNullOrEmpty(steam)) return libs;
		// The main Steam folder is always listed first, so it is searched before any other
		// library.
		libs.Add(steam);
		string vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
		if (File.Exists(vdf))
		{
			try
			{
				string body = File.ReadAllText(vdf);
				foreach (Match m in Regex.Matches(body, "\"path\"\\s*\"([^\"]+)\""))
				{
					// Paths in libraryfolders.vdf are written with doubled backslashes. Collapsing
					// them gives a real path, which is kept only if it exists and is not already
					// listed.
					string p = m.Groups[1].Value.Replace(@"\\", @"\");
					if (Directory.Exists(p) && !libs.Contains(p)) libs.Add(p);
				}
			}
			catch { }
		}
		return libs;
	}

	private static string FindCs(string steam)
	{
		// Returns the first folder found, checking each library in order and, within it, each
		// folder name in this order. Returns "" when none exist.
		string[] dirs = new string[] { "Counter-Strike Global Offensive", "Counter-Strike 2", "csgo" };
		foreach (string lib in SteamLibraries(steam))
			foreach (string d in dirs)
			{
				string full = Path.Combine(lib, "steamapps", "common", d);
				if (Directory.Exists(full)) return full;
			}
		return "";
	}

	private static string FindConsoleLog(string steam, string cs)
	{
		List<string> candidates = new List<string>();
		if (!string.IsNullOrEmpty(cs))
		{
			// Candidates are checked in insertion order, so paths inside the game install win over
			// those under userdata.
			candidates.Add(Path.Combine(cs, "game", "csgo", "console.log"));
			candidates.Add(Path.Combine(cs, "csgo", "console.log"));
			candidates.Add(Path.Combine(cs, "console.log"));
		}
		if (!string.IsNullOrEmpty(steam))
		{
			// console.log can also live in userdata/<id>/730/local/cfg
			string userdata = Path.Combine(steam, "userdata");
			try
			{
				foreach (string d in Directory.GetDirectories(userdata))
				{
					candidates.Add(Path.Combine(d, "730", "local", "cfg", "console.log"));
					candidates.Add(Path.Combine(d, "730", "local", "cfg", "console.log"));
				}
			}
			catch { }
		}
		// An empty result means no candidate exists. Callers test for "" rather than null.
		foreach (string c in candidates) if (File.Exists(c)) return c;
		return "";
	}

	private static string FindLaunchOptions(string steam)
	{
		if (string.IsNullOrEmpty(steam)) return "";
		try
		{
			// Goes through userdata subfolders in directory order and returns the first
			// LaunchOptions value found. Any exception, such as a missing userdata folder, gives
			// "".
			foreach (string dir in Directory.GetDirectories(Path.Combine(steam, "userdata")))
			{
				string cfg = Path.Combine(dir, "config", "localconfig.vdf");
				if (!File.Exists(cfg)) continue;
				string body = File.ReadAllText(cfg);
				int at = body.IndexOf("\"730\"", StringComparison.Ordinal);
				// Limits the search to at most 6000 characters starting at the first "730" in the
				// file. For example, with the match at index 1000 in a 4000-character file, the
				// snippet is the remaining 3000 characters. When there is no match, the whole file
				// is searched.
				string snippet = at >= 0 ? body.Substring(at, Math.Min(6000, body.Length - at)) : body;
				Match m = Regex.Match(snippet, "\"LaunchOptions\"\\s*\"([^\"]*)\"");
				if (m.Success) return m.Groups[1].Value;
			}
		}
		catch { }
		return "";
	}

	private static List<object> ConsoleFindings(string logPath)
	{
		List<object> list = new List<object>();
		if (string.IsNullOrEmpty(logPath)) return list;
		// Each row is a regex and the description reported for it. Matching ignores case.
		object[][] patterns = new object[][]
		{
			new object[] { @"sv_cheats\s+1", "sv_cheats 1 — читы включены" },
			new object[] { @"aim_(bot|step|assist|ware)", "Команда aim_*" },
			new object[] { @"triggerbot|trigger_bot", "Команда triggerbot" },
			new object[] { @"wallhack|\bwh\b", "Упоминание wallhack" },
			new object[] { @"bhop|auto_bhop", "Упоминание bhop" },
			new object[] { @"r_drawothermodels\s+2", "r_drawothermodels 2" },
			new object[] { @"mat_wireframe\s+1", "mat_wireframe 1" },
			new object[] { @"thirdperson", "thirdperson" },
			new object[] { @"unknown command:\s*(aim|wh|bhop|trigger)", "Сторонние команды" }
		};
		try
		{
			Queue<string> tail = new Queue<string>();
			// Read and write sharing lets the log be read while another process keeps it open for
			// writing.
			using (FileStream fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
			{
				string line;
				while ((line = sr.ReadLine()) != null)
				{
					tail.Enqueue(line);
					// Keeps only the last 600 lines, so older lines in a long log are never
					// tested.
					if (tail.Count > 600) tail.Dequeue();
				}
			}
			HashSet<string> seen = new HashSet<string>();
			foreach (string line in tail)
				foreach (object[] p in patterns)
					if (Regex.IsMatch(line, Convert.ToString(p[0]), RegexOptions.IgnoreCase))
					{
						string desc = Convert.ToString(p[1]);
						// Each description is reported once, for the first line in the tail that
						// matches it. One line can still produce several descriptions.
						if (seen.Contains(desc)) continue;
						seen.Add(desc);
						list.Add(D("line", line.Trim(), "desc", desc));
					}
		}
		catch { }
		return list;
	}

	private static Dictionary<string, object> CsInfo(bool full, string steam)
	{
		string cs = FindCs(steam);
		bool installed = !string.IsNullOrEmpty(cs);
		string consoleLog = FindConsoleLog(steam, cs);
		List<object> findings = ConsoleFindings(consoleLog);

		List<object> configs = new List<object>();
		List<object> files = new List<object>();
		if (installed)
		{
			string[] cfgDirs = new string[] {
				Path.Combine(cs, "game", "csgo", "cfg"),
				Path.Combine(cs, "csgo", "cfg"),
				Path.Combine(cs, "cfg")
			};
			// Only the first existing cfg folder is listed. The break stops the search even when
			// listing that folder failed.
			foreach (string d in cfgDirs)
				if (Directory.Exists(d))
				{
					try
					{
						foreach (string f in Directory.GetFiles(d, "*.cfg"))
							configs.Add(D("name", Path.GetFileName(f)));
					}
					catch { }
					break;
				}
			// The install entry is never flagged. It gives the folder's last-write time for the
			// file list.
			files.Add(D("path", ShortPath(cs), "type", "install", "modified", Iso(Directory.GetLastWriteTime(cs)), "bad", false));
		}
		if (!string.IsNullOrEmpty(consoleLog))
			files.Add(D("path", ShortPath(consoleLog), "type", "console.log", "modified",
				Iso(File.GetLastWriteTime(consoleLog)), "bad", findings.Count > 0, "warn", findings.Count > 0));

		string custom = Path.Combine(cs, "game", "csgo", "custom");
		if (!string.IsNullOrEmpty(cs) && Directory.Exists(custom))
			files.Add(D("path", ShortPath(custom), "type", "custom", "modified", Iso(Directory.GetLastWriteTime(custom)), "bad", false));

		string launch = FindLaunchOptions(steam);
		List<object> launchOptions = new List<object>();
		if (!string.IsNullOrEmpty(launch))
			foreach (string tok in launch.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
				launchOptions.Add(tok);

		List<object> dumps = new List<object>();
		string dumpDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps");
		if (Directory.Exists(dumpDir))
			try
			{
				foreach (string f in Directory.GetFiles(dumpDir, "*.dmp"))
				{
					string low = Path.GetFileName(f).ToLowerInvariant();
					// Keeps only dump files whose lowercase name contains one of the two game
					// names and that were written within the last 30 days. Each one goes both into
					// dumps and into the file list as a warning.
					if (!low.Contains("csgo") && !low.Contains("cs2")) continue;
					DateTime t = File.GetLastWriteTime(f);
					if ((DateTime.Now - t).TotalDays <= 30)
					{
						dumps.Add(D("file", Path.GetFileName(f), "time", Iso(t)));
						files.Add(D("path", ShortPath(f), "type", "dump", "modified", Iso(t), "bad", false, "warn", true));
					}
				}
			}
			catch { }

		// FindConsoleLog returns "" rather than null when nothing is found, so comparing with ""
		// gives the exists flag.
		Dictionary<string, object> console = D("exists", consoleLog != "", "path", ShortPath(consoleLog), "findings", findings);
		return D("installed", installed, "path", ShortPath(cs), "console", console,
			"configs", configs,
			"launchOptions", launchOptions,
			"launchOptionsNote", string.IsNullOrEmpty(launch) ? "Launch options не заданы." :
				(launch.IndexOf("condebug", StringComparison.OrdinalIgnoreCase) >= 0 ? "Найден -condebug — консоль пишется в console.log." : "Launch options: " + launch),
			"dumps", dumps, "files", files);
	}

	private static string ShortPath(string p)
	{
		if (string.IsNullOrEmpty(p)) return "";
		string prof = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		// The profile prefix is tested first. When LocalApplicationData sits under the profile,
		// such paths are shortened to %USERPROFILE% rather than %LOCALAPPDATA%.
		if (!string.IsNullOrEmpty(prof) && p.StartsWith(prof, StringComparison.OrdinalIgnoreCase))
			return "%USERPROFILE%" + p.Substring(prof.Length);
		string la = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
		if (!string.IsNullOrEmpty(la) && p.StartsWith(la, StringComparison.OrdinalIgnoreCase))
			return "%LOCALAPPDATA%" + p.Substring(la.Length);
		return p;
	}

	// ---------- windows history ----------
	private static void P(Action<int, string> progress, int p, string text)
	{
		// A null callback is allowed, and exceptions thrown by the callback are swallowed so
		// progress reporting cannot abort the scan.
		if (progress == null) return;
		try { progress(p, text); } catch { }
	}

	private static Dictionary<string, object> HistoryInfo(bool full, AppOptions opt, Action<int, string> progress)
	{
		List<object> prefetch = new List<object>();
		List<object> recent = new List<object>();
		List<object> runmru = new List<object>();
		List<object> userassist = new List<object>();
		List<object> shellbags = new List<object>();
		List<object> bam = new List<object>();
		List<object> downloads = new List<object>();
		Dictionary<string, object> notes = new Dictionary<string, object>();

		// Each history section runs only in full mode and when its option is on. Skipped sections
		// stay as empty lists, which BuildFindings treats as having no hits.
		if (full && opt.Prefetch)
		{
			P(progress, 32, "Чтение Prefetch…");
			try
			{
				string pf = @"C:\Windows\Prefetch";
				foreach (string f in Directory.GetFiles(pf, "*.pf"))
				{
					FileInfo fi = new FileInfo(f);
					prefetch.Add(D("name", fi.Name, "time", Iso(fi.LastWriteTime), "size", fi.Length,
						"bad", Suspicious(fi.Name)));
					// The 400 cap applies in directory enumeration order before sorting, so the
					// kept files are not necessarily the newest.
					if (prefetch.Count >= 400) break;
				}
				// Sorts newest first by ordinal comparison of the ISO time strings.
				prefetch.Sort(delegate(object a, object b)
				{
					return string.CompareOrdinal(Convert.ToString(((Dictionary<string, object>)b)["time"]),
					                             Convert.ToString(((Dictionary<string, object>)a)["time"]));
				});
			}
			catch (Exception e) { notes["prefetch"] = "Prefetch недоступен: " + e.Message + " (нужны права администратора)"; }
		}

		if (full && opt.History)
		{
			P(progress, 44, "Recent и RunMRU…");
			try
			{
				string rd = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
					@"Microsoft\Windows\Recent");
				if (Directory.Exists(rd))
				{
					foreach (string f in Directory.GetFiles(rd, "*.lnk"))
					{
						FileInfo fi = new FileInfo(f);
						recent.Add(D("name", fi.Name, "path", "Recent", "time", Iso(fi.LastWriteTime),
							"bad", Suspicious(fi.Name)));
						// Recent shortcuts are capped at 300 and kept in enumeration order,
						// without sorting.
						if (recent.Count >= 300) break;
					}
				}
			}
			catch { }
		}

		if (full && opt.History)
		{
			try
			{
				using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
					@"Software\Microsoft\Windows\CurrentVersion\Explorer\RunMRU"))
				{
					if (k != null)
						foreach (string n in k.GetValueNames())
						{
							// MRUList holds the ordering of the other values, not a command, so it
							// is skipped.
							if (n == "MRUList") continue;
							string v = Convert.ToString(k.GetValue(n));
							if (string.IsNullOrEmpty(v)) continue;
							// RunMRU entries end with a "\1" marker (a backslash and a 1). Trimming it
							// keeps the shown command clean and lets the keyword match work on plain text.
							v = Regex.Replace(v.TrimEnd('\u0001', '\0'), @"\\1$", "");
							runmru.Add(D("name", v, "path", "HKCU\\...\\RunMRU", "time", "", "bad", Suspicious(v)));
						}
				}
			}
			catch { }
		}

		if (full && opt.History)
		{
			P(progress, 54, "UserAssist…");
			try
			{
				string ua = @"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist";
				using (RegistryKey root = Registry.CurrentUser.OpenSubKey(ua))
				{
					if (root != null)
						foreach (string sub in root.GetSubKeyNames())
						{
							using (RegistryKey k = root.OpenSubKey(sub + @"\Count"))
							{
								if (k == null) continue;
								foreach (string n in k.GetValueNames())
								{
									// UserAssist value names are stored ROT13-encoded; Rot13 turns
									// them back into readable paths before keyword matching.
									string plain = Rot13(n);
									byte[] b = k.GetValue(n) as byte[];
									int count = 0;
									string t = "";
									// The run count is read as an Int32 at byte offset 4, which
									// needs at least 16 bytes. The last-run FILETIME is an Int64
									// at offset 60, which needs 60 + 8 = 68 bytes.
									if (b != null && b.Length >= 16)
									{
										count = BitConverter.ToInt32(b, 4);
										if (b.Length >= 68)
										{
											try
											{
												long ft = BitConverter.ToInt64(b, 60);
												if (ft > 0) t = Iso(DateTime.FromFileTimeUtc(ft).ToLocalTime());
											}
											catch { }
										}
									}
									// Entries with a zero count are dropped, so the list holds
									// only programs with at least one recorded run.
									if (count > 0)
									{
										userassist.Add(D("name", plain, "count", count, "time", t, "bad", Suspicious(plain)));
										if (userassist.Count >= 300) break;
									}
								}
							}
							// The inner break only leaves the current Count key. This check stops
							// the walk over the remaining GUID subkeys once the cap of 300 is
							// reached.
							if (userassist.Count >= 300) break;
						}
				}
				userassist.Sort(delegate(object a, object b)
				{
					return string.CompareOrdinal(Convert.ToString(((Dictionary<string, object>)b)["time"]),
					                             Convert.ToString(((Dictionary<string, object>)a)["time"]));
				});
			}
			catch { }
		}

		if (full && opt.History)
		{
			P(progress, 64, "ShellBags…");
			try
			{
				using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
					@"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\BagMRU"))
				{
					// The walk starts at depth 0 with the shared list, which WalkBags caps at 150
					// entries.
					if (k != null) WalkBags(k, 0, shellbags);
				}
			}
			catch { }
		}

		if (full && opt.Bam)
		{
			P(progress, 74, "Реестр BAM…");
			try
			{
				using (RegistryKey root = Registry.LocalMachine.OpenSubKey(
					@"SYSTEM\CurrentControlSet\Services\bam\State\UserSettings"))
				{
					if (root != null)
						foreach (string user in root.GetSubKeyNames())
						{
							using (RegistryKey k = root.OpenSubKey(user))
							{
								if (k == null) continue;
								foreach (string n in k.GetValueNames())
								{
									// Names shorter than four characters are skipped and never
									// listed.
									if (n.Length < 4) continue;
									string t = "";
									byte[] b = k.GetValue(n) as byte[];
									if (b != null && b.Length >= 8)
									{
										try
										{
											long ft = BitConverter.ToInt64(b, 0);
											if (ft > 0) t = Iso(DateTime.FromFileTimeUtc(ft).ToLocalTime());
										}
										catch { }
									}
									string file = n;
									// GetFileName can throw on characters that are not valid in a
									// path. The full value name is kept in that case.
									try { file = Path.GetFileName(n); } catch { }
									bam.Add(D("name", file, "path", n, "time", t, "bad", Suspicious(n)));
									if (bam.Count >= 300) break;
								}
							}
							if (bam.Count >= 300) break;
						}
				}
				// An empty BAM list gets a note, which replaces the default BAM text set after all
				// sections.
				if (bam.Count == 0) notes["bam"] = "BAM пуст или недоступен. Запусти программу от администратора.";
			}
			catch (Exception e) { notes["bam"] = "BAM недоступен: " + e.Message; }
		}

		if (full && opt.Downloads)
		{
			P(progress, 82, "Загрузки и Temp…");
			string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
			string[] dirs = new string[] { Path.Combine(profile, "Downloads"), Path.GetTempPath() };
			string[] names = new string[] { "Downloads", "Temp" };
			for (int i = 0; i < dirs.Length; i++)
			{
				try
				{
					if (!Directory.Exists(dirs[i])) continue;
					foreach (string f in Directory.GetFiles(dirs[i]))
					{
						FileInfo fi = new FileInfo(f);
						downloads.Add(D("name", fi.Name, "path", names[i], "size", fi.Length,
							"time", Iso(fi.LastWriteTime), "bad", Suspicious(fi.Name)));
						// The cap is checked after each add and is shared by both folders. Once
						// Downloads reaches 250, the Temp loop still adds one file before
						// breaking.
						if (downloads.Count >= 250) break;
					}
				}
				catch { }
			}
			// Downloads and Temp entries are merged and sorted newest first by ISO time.
			downloads.Sort(delegate(object a, object b)
			{
				return string.CompareOrdinal(Convert.ToString(((Dictionary<string, object>)b)["time"]),
				                             Convert.ToString(((Dictionary<string, object>)a)["time"]));
			});
		}

		// An error note from the Prefetch section is kept, otherwise the default explanation is
		// used. The other notes are always overwritten with fixed text, apart from BAM.
		notes["prefetch"] = notes.ContainsKey("prefetch") ? notes["prefetch"] : "Prefetch хранит следы запуска программ. Некоторые записи требуют прав администратора.";
		notes["recent"] = "Recent — ярлыки недавно открытых файлов.";
		notes["runmru"] = "RunMRU — команды из Win+R.";
		notes["userassist"] = "UserAssist — счётчик запусков программ в проводнике.";
		notes["shellbags"] = "ShellBags — папки, которые открывались в проводнике.";
		if (!notes.ContainsKey("bam")) notes["bam"] = "BAM — журнал запуска исполняемых файлов (нужен админ).";
		notes["downloads"] = "Загрузки и Temp — файлы, которые могли остаться после читов.";

		return D("prefetch", prefetch, "recent", recent, "runmru", runmru, "userassist", userassist,
		         "shellbags", shellbags, "bam", bam, "downloads", downloads, "notes", notes);
	}

	private static void WalkBags(RegistryKey key, int depth, List<object> list)
	{
		// Stops below depth 5, so depths 0 through 5 are visited, or once the shared list holds
		// 150 entries.
		if (depth > 5 || list.Count >= 150) return;
		try
		{
			// Only the key's default value is decoded. A non-empty name extracted from it becomes
			// one folder entry.
			object v = key.GetValue("");
			byte[] b = v as byte[];
			if (b != null && b.Length > 4)
			{
				string name = ExtractShellName(b);
				if (!string.IsNullOrEmpty(name))
					list.Add(D("name", name, "type", "folder", "bad", Suspicious(name)));
			}
			foreach (string sub in key.GetSubKeyNames())
			{
				// The cap is rechecked before each subkey, so a deep walk stops as soon as another
				// branch fills the list.
				if (list.Count >= 150) break;
				using (RegistryKey k = key.OpenSubKey(sub))
				{ if (k != null) WalkBags(k, depth + 1, list); }
			}
		}
		catch { }
	}

	private static string ExtractShellName(byte[] b)
	{
		string best = "";
		StringBuilder cur = new StringBuilder();
		// Reads the bytes as little-endian UTF-16 code units. A trailing odd byte is ignored.
		for (int i = 0; i + 1 < b.Length; i += 2)
		{
			char ch = (char)(b[i] | (b[i + 1] << 8));
			// Characters from space up to 0xFFFC extend the current run. Control characters, nulls
			// and 0xFFFD and above end it.
			if (ch >= 32 && ch < 0xFFFD && ch != 0)
			{
				cur.Append(ch);
			}
			else
			{
				// Keeps the longest run. For the bytes 41 00 42 00 01 00 43 00 the runs are "AB"
				// and "C", so "AB" is returned.
				if (cur.Length > best.Length) best = cur.ToString();
				cur.Length = 0;
			}
		}
		if (cur.Length > best.Length) best = cur.ToString();
		best = best.Trim();
		// A result shorter than two characters after trimming is treated as no name.
		if (best.Length < 2) return "";
		return best;
	}

	private static string Rot13(string s)
	{
		char[] a = s.ToCharArray();
		for (int i = 0; i < a.Length; i++)
		{
			char c = a[i];
			// Shifts only ASCII letters by 13 and keeps their case, so 'a' becomes 'n' and 'N'
			// becomes 'A'. Other characters pass through. Applying it twice gives back the input.
			if (c >= 'a' && c <= 'z') a[i] = (char)('a' + (c - 'a' + 13) % 26);
			else if (c >= 'A' && c <= 'Z') a[i] = (char)('A' + (c - 'A' + 13) % 26);
		}
		return new string(a);
	}

	// ---------- programs ----------
	private static Dictionary<string, object> ProgramsInfo(bool full)
	{
		List<object> installed = new List<object>();
		List<object> procs = new List<object>();

		// Covers machine-wide 64-bit and 32-bit uninstall entries and per-user entries.
		object[][] roots = new object[][] {
			new object[] { Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall" },
			new object[] { Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" },
			new object[] { Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall" }
		};
		HashSet<string> seenApp = new HashSet<string>();
		foreach (object[] r in roots)
		{
			try
			{
				using (RegistryKey k = ((RegistryKey)r[0]).OpenSubKey(Convert.ToString(r[1])))
				{
					if (k == null) continue;
					foreach (string sub in k.GetSubKeyNames())
					{
						using (RegistryKey a = k.OpenSubKey(sub))
						{
							if (a == null) continue;
							string name = Convert.ToString(a.GetValue("DisplayName"));
							if (string.IsNullOrWhiteSpace(name)) continue;
							string ver = Convert.ToString(a.GetValue("DisplayVersion"));
							// Deduplicates by exact name and version across all three roots, so
							// the same program in two roots is listed once.
							string key = name + "|" + ver;
							if (seenApp.Contains(key)) continue;
							seenApp.Add(key);
							installed.Add(D("name", name, "publisher", Convert.ToString(a.GetValue("Publisher")), "version", ver,
								"installDate", Convert.ToString(a.GetValue("InstallDate")), "bad", Suspicious(name)));
						}
					}
				}
			}
			catch { }
		}
		// Sorted by name, ignoring case.
		installed.Sort(delegate(object a, object b)
		{
			return string.Compare(Convert.ToString(((Dictionary<string, object>)a)["name"]),
			                      Convert.ToString(((Dictionary<string, object>)b)["name"]),
			                      StringComparison.OrdinalIgnoreCase);
		});

		try
		{
			HashSet<string> seenProc = new HashSet<string>();
			foreach (Process pr in Process.GetProcesses())
			{
				// Reading ProcessName can throw for a process that has exited, which only skips
				// that process.
				try
				{
					// Processes are deduplicated by name. The keyword test uses the bare name and
					// ".exe" is appended only for display.
					if (seenProc.Contains(pr.ProcessName)) continue;
					seenProc.Add(pr.ProcessName);
					procs.Add(D("name", pr.ProcessName + ".exe", "bad", Suspicious(pr.ProcessName)));
				}
				catch { }
			}
			procs.Sort(delegate(object a, object b)
			{
				return string.Compare(Convert.ToString(((Dictionary<string, object>)a)["name"]),
				                      Convert.ToString(((Dictionary<string, object>)b)["name"]), StringComparison.OrdinalIgnoreCase);
			});
		}
		catch { }

		List<object> usb = CollectUsb();

		return D("installed", installed, "processes", procs, "usb", usb);
	}

	private static List<object> CollectUsb()
	{
		List<object> list = new List<object>();
		HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// USBSTOR entries are read before USB entries, so a name and ID pair seen under USBSTOR is
		// not added again from USB.
		string[] roots = new string[] {
			@"SYSTEM\CurrentControlSet\Enum\USBSTOR",
			@"SYSTEM\CurrentControlSet\Enum\USB"
		};
		foreach (string root in roots)
		{
			try
			{
				using (RegistryKey k = Registry.LocalMachine.OpenSubKey(root))
				{
					if (k == null) continue;
					foreach (string sub in k.GetSubKeyNames())
					{
						try
						{
							using (RegistryKey inner = k.OpenSubKey(sub))
							{
								if (inner == null) continue;
								foreach (string deviceId in inner.GetSubKeyNames())
								{
									try
									{
										using (RegistryKey dev = inner.OpenSubKey(deviceId))
										{
											if (dev == null) continue;
											string friendly = Convert.ToString(dev.GetValue("FriendlyName"));
											if (string.IsNullOrWhiteSpace(friendly)) friendly = Convert.ToString(dev.GetValue("DeviceDesc"));
											// The name falls back from FriendlyName to DeviceDesc
											// to the device-class subkey name.
											if (string.IsNullOrWhiteSpace(friendly)) friendly = sub;
											friendly = CleanUsbName(friendly);
											if (string.IsNullOrWhiteSpace(friendly)) continue;
											string mfg = Convert.ToString(dev.GetValue("Mfg"));
											mfg = CleanUsbName(mfg);
											// For USBSTOR only the device-class subkey name is
											// used as the ID. For USB it is combined with the
											// instance subkey name.
											string idClean = root.EndsWith("USBSTOR", StringComparison.OrdinalIgnoreCase) ? sub : (sub + "\\" + deviceId);
											string lastIso = "";
											try { lastIso = Iso(RegistryKeyLastWriteTime(dev)); } catch { }
											string unique = (friendly + "|" + idClean).ToLowerInvariant();
											// HashSet.Add returns false for a pair already seen,
											// which skips duplicates. The key is lowercased, and
											// the set also ignores case.
											if (!seen.Add(unique)) continue;
											list.Add(D("name", friendly, "id", idClean, "manufacturer", mfg,
												"last", lastIso, "source", root.EndsWith("USBSTOR", StringComparison.OrdinalIgnoreCase) ? "USBSTOR" : "USB"));
										}
									}
									catch { }
								}
							}
						}
						catch { }
					}
				}
			}
			catch { }
		}
		// Newest last-write time first. Entries with an empty time sort to the end.
		list.Sort(delegate(object a, object b)
		{
			return string.Compare(Convert.ToString(((Dictionary<string, object>)b)["last"]),
				Convert.ToString(((Dictionary<string, object>)a)["last"]), StringComparison.OrdinalIgnoreCase);
		});
		return list;
	}

	private static string CleanUsbName(string s)
	{
		if (string.IsNullOrWhiteSpace(s)) return "";
		string t = s.Trim();
		int semi = t.IndexOf(';');
		// Keeps only the text after the first semicolon. For example, "@usb.inf,%x%;USB Mass
		// Storage Device" becomes "USB Mass Storage Device". A semicolon at the very end leaves
		// the text unchanged.
		if (semi >= 0 && semi + 1 < t.Length) t = t.Substring(semi + 1).Trim();
		// Whitespace runs collapse to single spaces.
		t = Regex.Replace(t, "\\s+", " ");
		return t;
	}

	private static DateTime RegistryKeyLastWriteTime(RegistryKey key)
	{
		try
		{
			// The native handle is taken from RegistryKey's non-public hkey field by reflection.
			// If the field is absent or is not a SafeHandle, MinValue is returned.
			object hk = typeof(RegistryKey).InvokeMember("hkey",
				BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField, null, key, null);
			if (hk is SafeHandle)
			{
				SafeHandle h = (SafeHandle)hk;
				int subCount, maxSub, maxClass, valCount, maxValNameLen, maxValLen, secDesc;
				long time;
				int res = RegQueryInfoKey(h, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
					out subCount, out maxSub, out maxClass, out valCount, out maxValNameLen, out maxValLen, out secDesc, out time);
				// A return value of 0 means success. The last-write time is a UTC FILETIME,
				// converted to local time.
				if (res == 0 && time > 0)
					return DateTime.FromFileTimeUtc(time).ToLocalTime();
			}
		}
		catch { }
		return DateTime.MinValue;
	}

	// ---------- security / Event Log ----------
	// The Event Log (1000/1001 for csgo/cs2, last 30 days) is read only in full mode.
	private static Dictionary<string, object> SecurityInfo(bool full, bool vm, Action<int, string> progress)
	{
		List<object> events = new List<object>();
		List<object> hosts = new List<object>();
		bool hostsOk = true;

		try
		{
			string hf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
				@"System32\drivers\etc\hosts");
			if (File.Exists(hf))
			{
				// Each non-blank line that does not start with # is kept. Any Steam or Valve
				// domain in such a line marks the file as not ok.
				foreach (string line in File.ReadAllLines(hf))
				{
					string t = line.Trim();
					if (t.Length == 0 || t.StartsWith("#")) continue;
					hosts.Add(t);
					if (Regex.IsMatch(t, "steamcommunity|steampowered|steamstatic|valve", RegexOptions.IgnoreCase)) hostsOk = false;
				}
			}
		}
		catch { }

		if (full)
		{
			P(progress, 92, "Журнал событий");
			// In its own method, so a runtime without System.Diagnostics.Eventing.Reader fails
			// inside this try when the method is compiled, and the catch takes it.
			try { ReadCrashEvents(events); }
			catch { }
		}

		return D("vm", vm, "hosts", D("ok", hostsOk, "entries", hosts), "events", events);
	}

	private static void ReadCrashEvents(List<object> events)
	{
		// timediff is in milliseconds: 30 × 24 × 3600 × 1000 = 2592000000, which is the last 30
		// days. Only event IDs 1000 and 1001 are selected.
		string q = "*[System[(EventID=1000 or EventID=1001) and TimeCreated[timediff(@SystemTime) <= 2592000000]]]";
		EventLogQuery query = new EventLogQuery("Application", PathType.LogName, q);
		using (EventLogReader reader = new EventLogReader(query))
		{
			EventRecord rec;
			// Reading stops once 100 matching events are kept or the log ends. Records that do not
			// match are read but not counted.
			while ((rec = reader.ReadEvent()) != null && events.Count < 100)
			{
				try
				{
					string msg = "";
					try { msg = rec.FormatDescription() ?? ""; } catch { }
					// Only events whose formatted message names one of the two game executables
					// are kept. A message that cannot be formatted is treated as empty and
					// skipped.
					if (msg.IndexOf("csgo", StringComparison.OrdinalIgnoreCase) < 0 &&
					    msg.IndexOf("cs2", StringComparison.OrdinalIgnoreCase) < 0) continue;
					string module = "";
					// Module and exception code are pulled from the English labels in the message
					// text. A message with different wording leaves them empty.
					Match m = Regex.Match(msg, @"Faulting module name:\s*([^\r\n,]+)", RegexOptions.IgnoreCase);
					if (m.Success) module = m.Groups[1].Value.Trim();
					string code = "";
					m = Regex.Match(msg, @"Exception code:\s*([0-9a-fx]+)", RegexOptions.IgnoreCase);
					if (m.Success) code = m.Groups[1].Value.Trim();
					events.Add(D("time", rec.TimeCreated == null ? "" : Iso(rec.TimeCreated.Value),
						"id", rec.Id, "module", module, "code", code, "bad", rec.Id == 1000));
				}
				catch { }
				finally { rec.Dispose(); }
			}
		}
	}

	// ---------- findings ----------
	private static Dictionary<string, object> BuildFindings(Dictionary<string, object> data)
	{
		List<object> findings = new List<object>();
		List<object> summary = new List<object>();

		// Casts assume the tree Run builds. A missing section or key would throw here rather than
		// be skipped.
		Dictionary<string, object> steam = (Dictionary<string, object>)data["steam"];
		Dictionary<string, object> bans = (Dictionary<string, object>)steam["bans"];
		bool vac = Convert.ToBoolean(bans["vac"]);
		bool game = Convert.ToBoolean(bans["gameBan"]);
		bool steamChecked = Convert.ToBoolean(steam["checked"]);
		// Ban findings are added only when bans were actually checked, that is in full mode with
		// an account present and Steam answering.
		if (steamChecked)
		{
			if (vac || game)
			{
				string t = "VAC / Game Ban";
				string desc = "VAC: " + bans["vacCount"] + ", Game Ban: " + bans["gameBanCount"];
				findings.Add(D("level", "bad", "title", t, "desc", desc));
				summary.Add(D("level", "bad", "title", t, "desc", desc));
			}
			else
			{
				findings.Add(D("level", "ok", "title", "Steam / VAC", "desc", "Баны не обнаружены."));
				summary.Add(D("level", "ok", "title", "Steam-аккаунт чист", "desc", "VAC и Game Ban не обнаружены."));
			}
		}

		Dictionary<string, object> hist = (Dictionary<string, object>)data["history"];
		List<string> suspNames = new List<string>();
		List<string> sources = new List<string>();
		// sections and labels are parallel arrays, matched by index, so both must change together.
		string[] sections = new string[] { "prefetch", "recent", "runmru", "userassist", "shellbags", "bam", "downloads" };
		string[] labels = new string[] { "Prefetch", "Recent", "RunMRU", "UserAssist", "ShellBags", "BAM", "Загрузки" };
		for (int i = 0; i < sections.Length; i++)
		{
			List<object> all = hist[sections[i]] as List<object>;
			if (all == null) continue;
			foreach (object o in all)
			{
				Dictionary<string, object> d = (Dictionary<string, object>)o;
				if (!Convert.ToBoolean(d["bad"])) continue;
				string name = Convert.ToString(d["name"]);
				// Names are deduplicated across all sections, while sources record every section
				// that had at least one hit.
				if (!suspNames.Contains(name)) suspNames.Add(name);
				if (!sources.Contains(labels[i])) sources.Add(labels[i]);
			}
		}
		if (suspNames.Count > 0)
		{
			string pretty = string.Join(", ", suspNames.Take(5).ToArray());
			// Shows the first five names and a count of the rest, so seven names give five listed
			// plus "и ещё 2".
			if (suspNames.Count > 5) pretty += " и ещё " + (suspNames.Count - 5);
			string t = "Следы читов: " + pretty;
			string d = "Источники: " + string.Join(", ", sources.ToArray());
			findings.Add(D("level", "bad", "title", t, "desc", d));
			summary.Add(D("level", "bad", "title", "Найдены следы читов", "desc", pretty + " · " + d));
		}
		else
		{
			findings.Add(D("level", "ok", "title", "История Windows", "desc", "Следов читов не найдено."));
			summary.Add(D("level", "ok", "title", "История чистая", "desc", "Prefetch, Recent, RunMRU, UserAssist, ShellBags, BAM."));
		}

		Dictionary<string, object> prog = (Dictionary<string, object>)data["programs"];
		List<object> procs = prog["processes"] as List<object>;
		List<object> instSoft = prog["installed"] as List<object>;
		List<string> suspSoft = new List<string>();
		if (procs != null)
			foreach (object o in procs)
			{
				Dictionary<string, object> d = (Dictionary<string, object>)o;
				if (Convert.ToBoolean(d["bad"])) suspSoft.Add(Convert.ToString(d["name"]));
			}
		List<string> suspInst = new List<string>();
		if (instSoft != null)
			foreach (object o in instSoft)
			{
				Dictionary<string, object> d = (Dictionary<string, object>)o;
				if (Convert.ToBoolean(d["bad"])) suspInst.Add(Convert.ToString(d["name"]));
			}
		if (suspInst.Count > 0 || suspSoft.Count > 0)
		{
			// Installed programs come first, then processes. Duplicates are removed and only five
			// names are shown.
			string pretty = string.Join(", ", suspInst.Concat(suspSoft).Distinct().Take(5).ToArray());
			findings.Add(D("level", "bad", "title", "Подозрительные программы", "desc", pretty));
			summary.Add(D("level", "bad", "title", "Подозрительный софт", "desc", pretty));
		}

		Dictionary<string, object> cs = (Dictionary<string, object>)data["cs"];
		Dictionary<string, object> con = (Dictionary<string, object>)cs["console"];
		List<object> cf = con["findings"] as List<object>;
		if (cf != null && cf.Count > 0)
		{
			// Only the first console finding's description is shown, even when there are several.
			string s = Convert.ToString(((Dictionary<string, object>)cf[0])["desc"]);
			findings.Add(D("level", "warn", "title", "console.log", "desc", s));
			summary.Add(D("level", "warn", "title", "console.log содержит подозрительные команды", "desc", s));
		}
		List<object> dumps = cs["dumps"] as List<object>;
		if (dumps != null && dumps.Count > 0)
		{
			string s = "Дампов csgo.exe за 30 дней: " + dumps.Count;
			findings.Add(D("level", "warn", "title", "CrashDumps", "desc", s));
			summary.Add(D("level", "warn", "title", "Падения csgo.exe", "desc", s));
		}

		Dictionary<string, object> sec = (Dictionary<string, object>)data["security"];
		Dictionary<string, object> hosts = (Dictionary<string, object>)sec["hosts"];
		if (!Convert.ToBoolean(hosts["ok"]))
		{
			string s = "В hosts есть записи Steam / Valve.";
			findings.Add(D("level", "warn", "title", "hosts изменён", "desc", s));
			summary.Add(D("level", "warn", "title", "hosts изменён", "desc", s));
		}
		Dictionary<string, object> app = (Dictionary<string, object>)data["app"];
		if (!Convert.ToBoolean(app["admin"]))
		{
			findings.Add(D("level", "warn", "title", "Нет прав администратора", "desc", "Prefetch, BAM и журнал событий могут быть неполными."));
			summary.Add(D("level", "warn", "title", "Ограниченные права", "desc", "Запусти от имени администратора для полной проверки."));
		}
		// The VM warning goes only to findings, not to the summary.
		if (Convert.ToBoolean(sec["vm"]))
		{
			findings.Add(D("level", "warn", "title", "Виртуальная машина", "desc", "Проверка выполняется в VM."));
		}
		if (findings.Count == 0)
		{
			findings.Add(D("level", "ok", "title", "Проверка завершена", "desc", "Подозрительных следов не найдено."));
		}

		// The summary is stored inside the security section as a side effect. The caller receives
		// only the findings list.
		sec["summary"] = summary;
		return D("findings", findings);
	}

	// ---------- report ----------
	private static string BuildReport(Dictionary<string, object> data)
	{
		StringBuilder b = new StringBuilder();
		Dictionary<string, object> app = (Dictionary<string, object>)data["app"];
		Dictionary<string, object> sys = (Dictionary<string, object>)data["system"];
		Dictionary<string, object> steam = (Dictionary<string, object>)data["steam"];
		Dictionary<string, object> cs = (Dictionary<string, object>)data["cs"];
		Dictionary<string, object> hist = (Dictionary<string, object>)data["history"];
		Dictionary<string, object> prog = (Dictionary<string, object>)data["programs"];
		Dictionary<string, object> sec = (Dictionary<string, object>)data["security"];
		List<object> findings = data["findings"] as List<object>;

		b.AppendLine("VALOR CHECKER 3.0 — ОТЧЁТ");
		b.AppendLine("Дата: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
		b.AppendLine("ПК: " + Environment.MachineName);
		b.AppendLine("Пользователь: " + Environment.UserName);
		b.AppendLine("Права: " + (Convert.ToBoolean(app["admin"]) ? "администратор" : "обычный пользователь"));
		b.AppendLine();
		b.AppendLine("[СИСТЕМА]");
		b.AppendLine("ОС: " + sys["os"]);
		b.AppendLine("CPU: " + sys["cpu"]);
		b.AppendLine("GPU: " + sys["gpu"]);
		b.AppendLine("RAM: " + sys["ram"]);
		b.AppendLine("Аптайм: " + sys["uptime"]);
		b.AppendLine();
		b.AppendLine("[STEAM]");
		string sp = Convert.ToString(steam["path"]);
		b.AppendLine("Путь: " + (string.IsNullOrEmpty(sp) ? "не найден" : sp));
		// selected is null when no local account was found, so the account lines are left out.
		Dictionary<string, object> sel = steam["selected"] as Dictionary<string, object>;
		if (sel != null)
		{
			b.AppendLine("Аккаунт: " + sel["account"] + " (" + sel["steamId"] + ")");
			b.AppendLine("Ник: " + sel["persona"]);
		}
		Dictionary<string, object> bans = (Dictionary<string, object>)steam["bans"];
		// Bans that were not checked are not reported as clean.
		string none = Convert.ToBoolean(steam["checked"]) ? "чисто" : "не проверялся";
		b.AppendLine("VAC: " + (Convert.ToBoolean(bans["vac"]) ? "БАН (" + bans["vacCount"] + ")" : none));
		b.AppendLine("Game Ban: " + (Convert.ToBoolean(bans["gameBan"]) ? "БАН (" + bans["gameBanCount"] + ")" : none));
		b.AppendLine();
		b.AppendLine("[CS2]");
		b.AppendLine("Установлена: " + (Convert.ToBoolean(cs["installed"]) ? "да" : "нет"));
		string cp = Convert.ToString(cs["path"]);
		if (!string.IsNullOrEmpty(cp)) b.AppendLine("Путь: " + cp);
		Dictionary<string, object> cons = (Dictionary<string, object>)cs["console"];
		List<object> cfs = cons["findings"] as List<object>;
		// Three states: file missing, file present with matches, file present and clean.
		b.AppendLine("console.log: " + (Convert.ToBoolean(cons["exists"]) ? (cfs != null && cfs.Count > 0 ? "найдено совпадений: " + cfs.Count : "чисто") : "файл не найден"));
		List<object> lo = cs["launchOptions"] as List<object>;
		b.AppendLine("Launch options: " + (lo != null && lo.Count > 0 ? string.Join(" ", lo.Select(x => Convert.ToString(x)).ToArray()) : "нет"));
		List<object> dumps = cs["dumps"] as List<object>;
		b.AppendLine("CrashDumps: " + (dumps == null ? 0 : dumps.Count));
		b.AppendLine();
		b.AppendLine("[ИСТОРИЯ]");
		b.AppendLine("Prefetch: " + CountBad(hist["prefetch"] as List<object>));
		b.AppendLine("Recent: " + CountBad(hist["recent"] as List<object>));
		b.AppendLine("RunMRU: " + CountBad(hist["runmru"] as List<object>));
		b.AppendLine("UserAssist: " + CountBad(hist["userassist"] as List<object>));
		b.AppendLine("BAM: " + CountBad(hist["bam"] as List<object>));
		b.AppendLine();
		b.AppendLine("[ПРОГРАММЫ]");
		List<object> inst = prog["installed"] as List<object>;
		List<object> procs = prog["processes"] as List<object>;
		b.AppendLine("Установлено: " + (inst == null ? 0 : inst.Count));
		b.AppendLine("Процессов: " + (procs == null ? 0 : procs.Count));
		List<string> suspList = new List<string>();
		if (inst != null) foreach (object o in inst) { Dictionary<string, object> d = (Dictionary<string, object>)o; if (Convert.ToBoolean(d["bad"])) suspList.Add(Convert.ToString(d["name"])); }
		if (procs != null) foreach (object o in procs) { Dictionary<string, object> d = (Dictionary<string, object>)o; if (Convert.ToBoolean(d["bad"])) suspList.Add(Convert.ToString(d["name"])); }
		b.AppendLine("Подозрительных: " + (suspList.Count > 0 ? string.Join(", ", suspList.Distinct().ToArray()) : "нет"));
		b.AppendLine();
		b.AppendLine("[БЕЗОПАСНОСТЬ]");
		List<object> ev = sec["events"] as List<object>;
		b.AppendLine("События 1000/1001: " + (ev == null ? 0 : ev.Count));
		Dictionary<string, object> hosts = (Dictionary<string, object>)sec["hosts"];
		b.AppendLine("hosts: " + (Convert.ToBoolean(hosts["ok"]) ? "чисто" : "изменён"));
		b.AppendLine("VM: " + (Convert.ToBoolean(sec["vm"]) ? "да" : "нет"));
		b.AppendLine();
		b.AppendLine("[НАХОДКИ]");
		if (findings != null)
		{
			foreach (object o in findings)
			{
				Dictionary<string, object> d = (Dictionary<string, object>)o;
				string k = Convert.ToString(d["level"]);
				// bad maps to [!], warn to [~], and any other level to [+].
				string mark = k == "bad" ? "[!]" : (k == "warn" ? "[~]" : "[+]");
				b.AppendLine(mark + " " + d["title"] + " — " + d["desc"]);
			}
		}
		b.AppendLine();
		b.AppendLine("Отчёт сформирован локально. Файлы не отправлялись в интернет.");
		return b.ToString();
	}

	private static string CountBad(List<object> all)
	{
		if (all == null) return "0";
		int bad = 0;
		foreach (object o in all)
		{
			Dictionary<string, object> d = (Dictionary<string, object>)o;
			if (Convert.ToBoolean(d["bad"])) bad++;
		}
		// Reports the entry count with the number flagged bad, so an empty list reads as zero
		// entries with zero suspicious.
		return all.Count + " записей, подозрительных — " + bad;
	}

	// ---------- public api ----------
	public static Dictionary<string, object> Run(string apiKey, bool full, AppOptions opt, Action<int, string> progress)
	{
		// Admin status is taken before any scanning and is stored in the app section, which
		// BuildFindings and BuildReport read.
		bool admin = IsAdmin();
		P(progress, 4, "Проверка прав и системы…");
		Dictionary<string, object> sys = SystemInfo();
		P(progress, 12, "Поиск Steam и аккаунтов…");
		// The path is looked up here for CsInfo. SteamInfo does its own lookup internally.
		string steamPath = FindSteam();
		Dictionary<string, object> steam = SteamInfo(apiKey, full);
		P(progress, 22, "Проверка CS2…");
		Dictionary<string, object> cs = CsInfo(full, steamPath);
		Dictionary<string, object> hist = HistoryInfo(full, opt, progress);
		P(progress, 86, "Установленные программы…");
		Dictionary<string, object> prog = ProgramsInfo(full);
		// The VM flag from the system section is handed on so the security section and its finding
		// use the same value.
		Dictionary<string, object> sec = SecurityInfo(full, Convert.ToBoolean(sys["vm"]), progress);

		string reportPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "valor-checker-report.txt");
		// The options are stored through AppOptions.ToDict. The API key is also copied into the
		// returned data.
		Dictionary<string, object> appInfo = D("version", "3.0", "admin", admin, "steamApiKey", apiKey,
			"options", opt.ToDict(), "reportPath", reportPath);
		// All sections must be in the tree before BuildFindings runs, because it reads steam,
		// history, programs, cs, security and app by key. The report entry starts as a
		// placeholder.
		Dictionary<string, object> data = D(
			"scannedAt", Iso(DateTime.Now), "app", appInfo, "system", sys, "steam", steam,
			"cs", cs, "history", hist, "programs", prog, "security", sec,
			"findings", L(),
			"report", D("path", reportPath, "text", "", "stats", D("bad", 0, "warn", 0, "ok", 0, "total", 0)));
		data["findings"] = BuildFindings(data)["findings"];
		P(progress, 96, "Формирование отчёта…");
		string txt = BuildReport(data);
		int bad = 0, warn = 0;
		List<object> fs = data["findings"] as List<object>;
		if (fs != null)
			foreach (object o in fs)
			{
				Dictionary<string, object> d = (Dictionary<string, object>)o;
				string l = Convert.ToString(d["level"]);
				if (l == "bad") bad++;
				else if (l == "warn") warn++;
			}
		// ok is a fixed total of 21 minus bad and warn findings, floored at zero. With 2 bad and 3
		// warn findings, ok is 16.
		int total = 21;
		int ok = Math.Max(0, total - bad - warn);
		data["report"] = D("path", reportPath, "text", txt, "stats", D("bad", bad, "warn", warn, "ok", ok, "total", total));
		if (full)
		{
			// The report file is written only in full mode, as UTF-8 with a byte-order mark. A
			// failed write is ignored and the text still comes back in data.
			try { File.WriteAllText(reportPath, txt, new UTF8Encoding(true)); }
			catch { }
		}
		P(progress, 100, "Готово");
		return data;
	}

	public static string ReadApiKey()
	{
		try
		{
			using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\ValorChecker"))
			{
				if (k == null) return "";
				// Convert.ToString turns a missing value into an empty string, so callers get ""
				// rather than null.
				return Convert.ToString(k.GetValue("SteamApiKey"));
			}
		}
		catch { return ""; }
	}

	public static void SaveApiKey(string key)
	{
		try
		{
			using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\ValorChecker"))
			{
				// CreateSubKey opens or creates the key. A null key is stored as an empty string.
				k.SetValue("SteamApiKey", key ?? "", RegistryValueKind.String);
			}
		}
		catch { }
	}

	// resolve SteamID64 from a profile URL / vanity / id64
	public static Dictionary<string, object> CheckSteam(string input, string apiKey)
	{
		// Accepts a bare 17-digit ID, a profiles/<ID> URL, an id/<name> URL, or plain text treated
		// as a vanity name.
		string s = input.Trim();
		if (!Regex.IsMatch(s, @"^\d{17}$"))
		{
			Match m = Regex.Match(s, @"profiles/(\d{17})");
			if (m.Success) s = m.Groups[1].Value;
			else
			{
				Match vm = Regex.Match(s, @"id/([^/?#]+)");
				string vanity = vm.Success ? vm.Groups[1].Value : s;
				try
				{
					using (WebClient wc = new WebClient())
					{
						wc.Encoding = Encoding.UTF8;
						wc.Headers[HttpRequestHeader.UserAgent] = "ValorChecker/3.0";
						// The vanity name is resolved through the community XML endpoint. On
						// failure s keeps its previous value, and the check below then rejects it.
						string xml = wc.DownloadString(SteamCommunity() + "/id/" + Uri.EscapeDataString(vanity) + "/?xml=1");
						Match im = Regex.Match(xml, "<steamID64>(\\d+)</steamID64>");
						if (im.Success) s = im.Groups[1].Value;
					}
				}
				catch { }
			}
		}
		// Anything that is not exactly 17 digits at this point returns only an error entry,
		// without querying bans.
		if (!Regex.IsMatch(s, @"^\d{17}$")) return D("error", "Не удалось определить SteamID64");
		Dictionary<string, object> bans = QueryBans(s, apiKey);
		string persona = Convert.ToString(bans.ContainsKey("persona") ? bans["persona"] : "");
		string avatar = Convert.ToString(bans.ContainsKey("avatar") ? bans["avatar"] : "");
		// A second XML fetch fills persona and avatar when QueryBans did not supply them, for
		// example when the Web API path returned first.
		if (string.IsNullOrEmpty(persona) || string.IsNullOrEmpty(avatar))
		{
			try
			{
				using (WebClient wc = new WebClient())
				{
					wc.Encoding = Encoding.UTF8;
					wc.Headers[HttpRequestHeader.UserAgent] = "ValorChecker/3.0";
					string xml = wc.DownloadString(SteamCommunity() + "/profiles/" + s + "/?xml=1");
					Match nm = Regex.Match(xml, @"<steamID><!\[CDATA\[(.*?)\]\]></steamID>");
					if (nm.Success && string.IsNullOrEmpty(persona)) persona = nm.Groups[1].Value;
					if (string.IsNullOrEmpty(avatar))
					{
						Match am = Regex.Match(xml, @"<avatarFull><!\[CDATA\[(.*?)\]\]></avatarFull>");
						if (am.Success) avatar = am.Groups[1].Value;
					}
				}
			}
			catch { }
		}
		string account = "";
		try
		{
			string steam = FindSteam();
			// A matching local account supplies the login name and, when still missing, the
			// persona and avatar.
			foreach (object o in SteamAccounts(steam))
			{
				Dictionary<string, object> d = o as Dictionary<string, object>;
				if (d == null) continue;
				if (Convert.ToString(d["steamId"]) != s) continue;
				account = Convert.ToString(d["account"]);
				if (string.IsNullOrEmpty(persona)) persona = Convert.ToString(d["persona"]);
				if (!string.IsNullOrEmpty(avatar)) break;
				avatar = Convert.ToString(d["avatar"]);
				break;
			}
		}
		catch { }
		// Display fallbacks: the persona becomes a "SteamID <id>" label, and the account name
		// falls back to the persona.
		if (string.IsNullOrEmpty(persona)) persona = "SteamID " + s;
		if (string.IsNullOrEmpty(account)) account = persona;
		// Same shape as SteamInfo's selected, bans and checked keys, so the caller can show either
		// result the same way.
		return D("selected", D("account", account, "persona", persona, "steamId", s, "lastLogin", "", "avatar", avatar),
			"bans", bans, "checked", !bans.ContainsKey("failed"));
	}
}
