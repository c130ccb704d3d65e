/*
 * Runs Scanner.Run against the Input fixture and checks the nested result dictionaries. The cases
 * are a quick scan, full scans with and without options, an unreachable Steam, and the UserAssist
 * and BAM records. The helpers At, Rows, Bad and Finding walk the result by key and throw on a
 * missing key or a wrong type, so a change in the result shape also fails the tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

[Collection("input")]
public class ScanTests
{
	/// <summary>
	/// All turns on the four history sources, while new AppOptions() leaves them all false, as the
	/// last test checks.
	/// </summary>
	static readonly AppOptions All = new AppOptions { Prefetch = true, History = true, Bam = true, Downloads = true };

	static Dictionary<string, object> At(Dictionary<string, object> d, params string[] path)
	{
		// Each key must lead to another dictionary; with an empty path, At returns d itself.
		foreach (string k in path) d = (Dictionary<string, object>)d[k];
		return d;
	}

	static List<Dictionary<string, object>> Rows(Dictionary<string, object> d, string key)
	{
		return ((List<object>)d[key]).Cast<Dictionary<string, object>>().ToList();
	}

	static string[] Bad(Dictionary<string, object> d, string key)
	{
		// Returns the names of rows whose bad flag is true, in result order.
		return Rows(d, key).Where(r => (bool)r["bad"]).Select(r => (string)r["name"]).ToArray();
	}

	static Dictionary<string, object> Finding(Dictionary<string, object> data, string title)
	{
		// Matches by title prefix, so a title may carry extra text after it; returns null when no
		// finding matches.
		return Rows(data, "findings").FirstOrDefault(f => ((string)f["title"]).StartsWith(title));
	}

	[Fact]
	public void QuickScan_ShowsAccountsConsoleProgramsAndHostsWithoutHistoryOrReportFile()
	{
		string reportPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "valor-checker-report.txt");
		// Deleting the file first lets the final assertion prove that the quick scan writes no
		// report.
		File.Delete(reportPath);
		List<int> progress = new List<int>();

		// Even with every option on, a quick scan with an empty key leaves the history lists empty
		// and Steam unchecked.
		Dictionary<string, object> data = Scanner.Run("", false, All, (p, text) => progress.Add(p));

		Dictionary<string, object> steam = At(data, "steam");
		Assert.Equal(new[] { Input.Banned, Input.Clean }, Rows(steam, "accounts").Select(a => a["steamId"]));
		Assert.Equal("main_acc", At(steam, "selected")["account"]);
		Assert.False((bool)steam["checked"]);
		Dictionary<string, object> cs = At(data, "cs");
		Assert.True((bool)cs["installed"]);
		Assert.Equal(new[] { "sv_cheats 1 — читы включены", "Сторонние команды" }, Rows(At(cs, "console"), "findings").Select(f => f["desc"]));
		Assert.Equal(new[] { "autoexec.cfg", "config.cfg" }, Rows(cs, "configs").Select(c => c["name"]).OrderBy(n => n));
		Assert.Equal(new object[] { "-novid", "-condebug" }, (List<object>)cs["launchOptions"]);
		Assert.Equal("Найден -condebug — консоль пишется в console.log.", cs["launchOptionsNote"]);
		Dictionary<string, object> history = At(data, "history");
		Assert.All(new[] { "prefetch", "recent", "runmru", "userassist", "shellbags", "bam", "downloads" }, k => Assert.Empty(Rows(history, k)));
		Dictionary<string, object> programs = At(data, "programs");
		Assert.Equal(new[] { "Osiris Injector" }, Bad(programs, "installed"));
		Assert.Single(Rows(programs, "installed"), p => (string)p["name"] == "7-Zip 23.01");
		Assert.Contains(Rows(programs, "usb"), u => (string)u["name"] == "Kingston DataTraveler USB Device" && (string)u["source"] == "USBSTOR");
		Dictionary<string, object> hosts = At(data, "security", "hosts");
		Assert.False((bool)hosts["ok"]);
		Assert.Equal(new object[] { "127.0.0.1 localhost", "0.0.0.0 steamcommunity.com" }, (List<object>)hosts["entries"]);

		Assert.Null(Finding(data, "VAC / Game Ban"));
		Assert.Equal("ok", Finding(data, "История Windows")["level"]);
		Assert.Equal("bad", Finding(data, "Подозрительные программы")["level"]);
		Assert.Equal("warn", Finding(data, "console.log")["level"]);
		Assert.Equal("warn", Finding(data, "hosts изменён")["level"]);
		Assert.Contains(Rows(At(data, "security"), "summary"), s => (string)s["title"] == "Подозрительный софт");
		Dictionary<string, object> report = At(data, "report");
		int bad = Rows(data, "findings").Count(f => (string)f["level"] == "bad"), warn = Rows(data, "findings").Count(f => (string)f["level"] == "warn");
		// The stats must add up to 21 findings; for example, 2 bad and 3 warn leave ok at 16.
		Assert.Equal(new object[] { bad, warn, 21 - bad - warn, 21 }, new[] { "bad", "warn", "ok", "total" }.Select(k => At(report, "stats")[k]));
		Assert.Contains("console.log: найдено совпадений: 2", (string)report["text"]);
		Assert.Contains("[!] Подозрительные программы — Osiris Injector", (string)report["text"]);
		Assert.False(File.Exists(reportPath));
		Assert.Equal(100, progress.Last());
	}

	[Fact]
	public void FullScan_ReadsHistoryChecksTheSelectedAccountAndWritesTheReport()
	{
		// A null progress callback is accepted.
		Dictionary<string, object> data = Scanner.Run("", true, All, null);

		Dictionary<string, object> history = At(data, "history");
		Assert.Equal(new[] { "AIMWARE.EXE-1A2B3C4D.pf" }, Bad(history, "prefetch"));
		Assert.Equal(2, Rows(history, "prefetch").Count);
		Assert.Equal(new[] { "nixware_config.txt.lnk" }, Bad(history, "recent"));
		Assert.Equal(new[] { @"C:\cheats\midnight_loader.exe" }, Bad(history, "runmru"));
		Assert.Equal(2, Rows(history, "runmru").Count);
		Assert.Equal(new[] { "onetap_cfg" }, Bad(history, "shellbags"));
		Assert.Contains("skeet_crack.zip", Bad(history, "downloads"));
		Dictionary<string, object> trace = Finding(data, "Следы читов");
		Assert.Equal("bad", trace["level"]);
		Assert.Equal("Источники: Prefetch, Recent, RunMRU, UserAssist, ShellBags, BAM, Загрузки", trace["desc"]);

		Dictionary<string, object> steam = At(data, "steam");
		// With an empty key the bans are still checked, through the community XML as SteamTests
		// shows.
		Assert.True((bool)steam["checked"]);
		Assert.Equal("VAC: 2, Game Ban: 1", Finding(data, "VAC / Game Ban")["desc"]);
		Assert.StartsWith("data:image/svg+xml", (string)At(steam, "selected")["avatar"]);

		Dictionary<string, object> report = At(data, "report");
		// The report file on disk must match the report text exactly.
		Assert.Equal((string)report["text"], File.ReadAllText((string)report["path"]));
		Assert.Contains("VAC: БАН (2)", (string)report["text"]);
	}

	[Fact]
	public void FullScan_WhenSteamDoesNotAnswer_TheBansAreNeitherCheckedNorCalledClean()
	{
		string api = Environment.GetEnvironmentVariable("STEAM_API_BASE");
		string community = Environment.GetEnvironmentVariable("STEAM_COMMUNITY_BASE");
		// Nothing listens on loopback port 1, so both Steam requests fail.
		Environment.SetEnvironmentVariable("STEAM_API_BASE", "http://127.0.0.1:1");
		Environment.SetEnvironmentVariable("STEAM_COMMUNITY_BASE", "http://127.0.0.1:1");
		try
		{
			Dictionary<string, object> data = Scanner.Run(Input.Key, true, new AppOptions(), null);

			// The Steam finding must be absent rather than shown as clean, and the report must say
			// the bans were not checked.
			Assert.False((bool)At(data, "steam")["checked"]);
			Assert.Null(Finding(data, "Steam / VAC"));
			Assert.Contains("VAC: не проверялся", (string)At(data, "report")["text"]);
		}
		finally
		{
			// The values are restored in finally because later tests use the fixture's server
			// addresses.
			Environment.SetEnvironmentVariable("STEAM_API_BASE", api);
			Environment.SetEnvironmentVariable("STEAM_COMMUNITY_BASE", community);
		}
	}

	[Fact]
	public void FullScan_ReadsUserAssistAndBamRecords()
	{
		Dictionary<string, object> history = At(Scanner.Run("", true, All, null), "history");

		// Single also proves that the entry with run count 0 is not listed.
		Dictionary<string, object> ua = Rows(history, "userassist").Single();
		Assert.Equal(new object[] { @"C:\Tools\neverlose.exe", 5, true }, new[] { ua["name"], ua["count"], ua["bad"] });
		// Times are compared as local time through Scanner.Iso, so the scan must convert the
		// stored UTC FILETIME to local time.
		Assert.Equal(Scanner.Iso(new DateTime(2026, 11, 20, 12, 0, 0, DateTimeKind.Utc).ToLocalTime()), ua["time"]);
		Dictionary<string, object> bam = Rows(history, "bam").Single();
		string path = @"\Device\HarddiskVolume3\Tools\gamesense.exe";
		// The expected name is computed with Path.GetFileName, so it follows the separator rules
		// of the running platform.
		Assert.Equal(new object[] { Path.GetFileName(path), path, true }, new[] { bam["name"], bam["path"], bam["bad"] });
		Assert.Equal(Scanner.Iso(new DateTime(2026, 12, 1, 9, 30, 0, DateTimeKind.Utc).ToLocalTime()), bam["time"]);
	}

	[Fact]
	public void FullScan_OptionsSwitchedOffLeaveTheirListsEmpty()
	{
		// Even a full scan reads no history source when all options are off.
		Dictionary<string, object> data = Scanner.Run("", true, new AppOptions(), null);

		Dictionary<string, object> history = At(data, "history");
		Assert.All(new[] { "prefetch", "recent", "runmru", "userassist", "shellbags", "bam", "downloads" }, k => Assert.Empty(Rows(history, k)));
		Assert.Equal("BAM — журнал запуска исполняемых файлов (нужен админ).", At(history, "notes")["bam"]);
		// The four option flags come back in the app section, all false here.
		Assert.Equal(new object[] { false, false, false, false }, At(data, "app", "options").Values);
	}
}
