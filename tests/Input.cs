/*
 * Builds one fixture shared by every test in the input collection. A fresh temp folder becomes the
 * working folder, and Make fills it, HOME and the registry with the files and values that the
 * scans look for. A local HTTP server answers Steam queries from steam-players.json, and the two
 * STEAM_* environment variables point Scanner at it, so a test that changes them must restore
 * them. Dispose only stops the server; the folder and registry values stay.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;
using Xunit;

// Scans read the process's working folder, HOME and registry, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A PC with traces of cheats, made in a new working folder, under the test run's HOME and in its
// Mono registry (HKLM in MONO_REGISTRY_PATH); and the Steam stand-in, which Scanner is pointed at.
public class Input : IDisposable
{
	/// <summary>
	/// In loginusers.vdf Banned is the MostRecent account, so scans select it; the tests expect
	/// bans for Banned and none for Clean.
	/// </summary>
	public const string Banned = "76561198000000002", Clean = "76561198000000001", Key = "STANDIN-API-KEY";
	public readonly string Dir = Path.Combine(Path.GetTempPath(), "valor-input-" + Guid.NewGuid().ToString("N"));
	readonly HttpListener steam;

	public Input()
	{
		Directory.CreateDirectory(Dir);
		// Scanner resolves the folder names made by Make against the working folder, so this call
		// must come before any scan.
		Directory.SetCurrentDirectory(Dir);
		Make(Dir);
		// Binding to port 0 makes the system pick a free port; the listener is stopped right away
		// so the server can take that port next.
		TcpListener free = new TcpListener(IPAddress.Loopback, 0);
		free.Start();
		int port = ((IPEndPoint)free.LocalEndpoint).Port;
		free.Stop();
		// The player data file is read from the test output folder.
		steam = SteamStandIn.Start(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "steam-players.json"));
		Environment.SetEnvironmentVariable("STEAM_API_BASE", "http://127.0.0.1:" + port);
		Environment.SetEnvironmentVariable("STEAM_COMMUNITY_BASE", "http://127.0.0.1:" + port);
	}

	public void Dispose() { steam.Stop(); }

	static void Write(string path, string text)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllText(path, text);
	}

	// The folders that Scanner names with Windows paths are, under Mono, single folder names in the
	// working folder (see shared/JOBS.md).
	public static void Make(string dir)
	{
		string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		// On Windows, Path.Combine would return this rooted second path unchanged and drop dir.
		// The layout only works where backslashes are ordinary characters.
		string steam = Path.Combine(dir, @"C:\Program Files (x86)\Steam");
		// Clean comes first in the file but has MostRecent 0, and the quick scan test expects
		// Banned to be listed first and selected.
		Write(Path.Combine(steam, "config", "loginusers.vdf"), "\"users\"\n{\n" +
			"\t\"" + Clean + "\"\n\t{\n\t\t\"AccountName\"\t\t\"clean_acc\"\n\t\t\"PersonaName\"\t\t\"Честный\"\n\t\t\"MostRecent\"\t\t\"0\"\n\t\t\"Timestamp\"\t\t\"1765000000\"\n\t}\n" +
			"\t\"" + Banned + "\"\n\t{\n\t\t\"AccountName\"\t\t\"main_acc\"\n\t\t\"PersonaName\"\t\t\"Игрок\"\n\t\t\"MostRecent\"\t\t\"1\"\n\t\t\"Timestamp\"\t\t\"1700000000\"\n\t}\n}\n");
		string cs = Path.Combine(steam, "steamapps", "common", "Counter-Strike Global Offensive", "game", "csgo");
		Write(Path.Combine(cs, "cfg", "autoexec.cfg"), "bind f5 screenshot\n");
		Write(Path.Combine(cs, "cfg", "config.cfg"), "sensitivity 2\n");
		// Two lines here match the console checks, sv_cheats 1 and the unknown command, but the
		// connect line does not; this gives the report's count of 2.
		Write(Path.Combine(cs, "console.log"), "Connected to 127.0.0.1\nsv_cheats 1\nUnknown command: aimbot_toggle\n");
		// -condebug in these launch options is what the scan reports as writing console.log.
		Write(Path.Combine(steam, "userdata", "40000002", "config", "localconfig.vdf"),
			"\"UserLocalConfigStore\"\n{\n\t\"730\"\n\t{\n\t\t\"LaunchOptions\"\t\t\"-novid -condebug\"\n\t}\n}\n");
		// One flagged and one ordinary prefetch file are written, so the full scan must list two
		// and flag only the first.
		Write(Path.Combine(dir, @"C:\Windows\Prefetch", "AIMWARE.EXE-1A2B3C4D.pf"), "pf");
		Write(Path.Combine(dir, @"C:\Windows\Prefetch", "NOTEPAD.EXE-12345678.pf"), "pf");
		// The comment line is dropped and both entries are kept, and the test expects hosts
		// reported as not ok.
		Write(Path.Combine(dir, @"System32\drivers\etc\hosts"), "# hosts\n127.0.0.1 localhost\n0.0.0.0 steamcommunity.com\n");
		Write(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Windows\Recent", "nixware_config.txt.lnk"), "lnk");
		Write(Path.Combine(home, "Downloads", "skeet_crack.zip"), "zip");
		// The report path that the quick scan test checks lies in this Desktop folder.
		Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));

		using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\RunMRU"))
		{
			// MRUList "ba" lists b before a. Each value ends in \1, and the full scan test expects
			// that suffix stripped from the reported path.
			k.SetValue("a", "notepad\\1");
			k.SetValue("b", "C:\\cheats\\midnight_loader.exe\\1");
			k.SetValue("MRUList", "ba");
		}
		using (RegistryKey k = Registry.CurrentUser.CreateSubKey(
			@"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist\{CEBFF5CD-ACE2-4F4F-9178-9926F41749EA}\Count"))
		{
			// Value names are the ROT13 of the program path, and the data comes from UserAssist.
			// The tests expect only the entry with run count 5, not the one with count 0.
			k.SetValue(Rot13(@"C:\Tools\neverlose.exe"), UserAssist(5, new DateTime(2026, 11, 20, 12, 0, 0, DateTimeKind.Utc)), RegistryValueKind.Binary);
			k.SetValue(Rot13(@"C:\Windows\notepad.exe"), UserAssist(0, DateTime.UtcNow), RegistryValueKind.Binary);
		}
		using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\BagMRU"))
		using (RegistryKey sub = k.CreateSubKey("0"))
			sub.SetValue("", new byte[] { 0x14, 0x00 }.Concat(Encoding.Unicode.GetBytes("onetap_cfg")).Concat(new byte[] { 0, 0, 1 }).ToArray(), RegistryValueKind.Binary);
		using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\bam\State\UserSettings\S-1-5-21-1001"))
		{
			// This BAM value is a FILETIME in BitConverter's byte order followed by 16 zero bytes,
			// 24 bytes in all. The "abc" value is 24 zero bytes, and the tests expect only the
			// first value reported.
			k.SetValue(@"\Device\HarddiskVolume3\Tools\gamesense.exe", BitConverter.GetBytes(new DateTime(2026, 12, 1, 9, 30, 0, DateTimeKind.Utc).ToFileTimeUtc()).Concat(new byte[16]).ToArray(), RegistryValueKind.Binary);
			k.SetValue("abc", new byte[24], RegistryValueKind.Binary);
		}
		// The same program is written under both uninstall roots, and the quick scan test expects
		// it listed once.
		foreach (string root in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
			using (RegistryKey k = Registry.LocalMachine.CreateSubKey(root + @"\7-Zip"))
			{
				k.SetValue("DisplayName", "7-Zip 23.01");
				k.SetValue("DisplayVersion", "23.01");
			}
		// This is the only HKCU uninstall entry, and the quick scan test expects it as the single
		// flagged program.
		using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Osiris"))
			k.SetValue("DisplayName", "Osiris Injector");
		using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Enum\USBSTOR\Disk&Ven_Kingston&Prod_DataTraveler\0012345&0"))
			k.SetValue("FriendlyName", "Kingston DataTraveler USB Device");
	}

	static string Rot13(string s)
	{
		// Rotates ASCII letters by 13 and keeps their case, leaving every other character as it
		// is. For example C:\Tools becomes P:\Gbbyf, and applying it twice gives the input back.
		return new string(s.Select(c => char.IsLetter(c) && c < 128 ? (char)((char.IsUpper(c) ? 'A' : 'a') + (char.ToLower(c) - 'a' + 13) % 26) : c).ToArray());
	}

	// A UserAssist value: the run count at offset 4, the last run as a FILETIME at offset 60.
	static byte[] UserAssist(int count, DateTime lastRun)
	{
		// 72 bytes hold both fields: the count at bytes 4 to 7 and the FILETIME at bytes 60 to 67,
		// with every other byte zero.
		byte[] b = new byte[72];
		BitConverter.GetBytes(count).CopyTo(b, 4);
		BitConverter.GetBytes(lastRun.ToFileTimeUtc()).CopyTo(b, 60);
		return b;
	}
}

/// <summary>
/// Classes marked [Collection("input")] share one Input instance, built before the first of their
/// tests runs.
/// </summary>
[CollectionDefinition("input")]
public class InputCollection : ICollectionFixture<Input> { }
