/*
 * Checks Scanner's Steam lookups against the fixture's local server. CheckSteam must resolve an
 * account from several input forms, and QueryBans must choose between the Web API and the
 * community XML by key. The saved API key is checked too. Every call goes to the addresses that
 * the Input fixture put in STEAM_API_BASE and STEAM_COMMUNITY_BASE.
 */
using System.Collections.Generic;
using Xunit;

[Collection("input")]
public class SteamTests
{
	static Dictionary<string, object> Bans(Dictionary<string, object> check) { return (Dictionary<string, object>)check["bans"]; }
	static Dictionary<string, object> Selected(Dictionary<string, object> check) { return (Dictionary<string, object>)check["selected"]; }

	[Fact]
	public void CheckSteam_ShowsAccountPersonaAvatarAndBans()
	{
		Dictionary<string, object> check = Scanner.CheckSteam(Input.Banned, "");

		Dictionary<string, object> sel = Selected(check);
		// The account name comes from loginusers.vdf, but the persona comes from the server's
		// data, not from the file's PersonaName.
		Assert.Equal(new object[] { "main_acc", "Забаненный игрок", Input.Banned }, new[] { sel["account"], sel["persona"], sel["steamId"] });
		Assert.StartsWith("data:image/svg+xml", (string)sel["avatar"]);
		Dictionary<string, object> bans = Bans(check);
		// Counts are compared as boxed ints, so the result must hold int values, not long.
		Assert.Equal(new object[] { true, 2, true, 1, true, true }, new[] { bans["vac"], bans["vacCount"], bans["gameBan"], bans["gameBanCount"], bans["communityBan"], bans["tradeBan"] });
		Assert.Equal("Steam Community XML · VAC: 2, Game Ban: 1", bans["note"]);
	}

	[Fact]
	public void CheckSteam_TakesEveryInputForm_AndGivesTheErrorWhenNoSteamId64Resolves()
	{
		// A raw SteamID64, a profile URL with surrounding spaces and a trailing slash, a vanity
		// URL and a bare vanity name must all resolve to Clean.
		foreach (string input in new[] { Input.Clean, " https://steamcommunity.com/profiles/" + Input.Clean + "/ ",
			"https://steamcommunity.com/id/clean_player/", "clean_player" })
			Assert.Equal(Input.Clean, Selected(Scanner.CheckSteam(input, ""))["steamId"]);

		// Empty input and names the server does not know all give the same error text.
		foreach (string input in new[] { "", "no_such_player", "https://steamcommunity.com/id/no_such_player" })
			Assert.Equal("Не удалось определить SteamID64", Scanner.CheckSteam(input, "")["error"]);
	}

	[Fact]
	public void QueryBans_AnAcceptedKeyTakesTheWebApi_ARefusedKeyOrNoneTheCommunityXml()
	{
		// The fixture's key is accepted, so the Web API answers; its result has no persona but
		// does carry the trade ban flag.
		Assert.Equal("Steam Web API · VAC: 2, Game Ban: 1", Scanner.QueryBans(Input.Banned, Input.Key)["note"]);
		Assert.False(Scanner.QueryBans(Input.Banned, Input.Key).ContainsKey("persona"));
		Assert.True((bool)Scanner.QueryBans(Input.Banned, Input.Key)["tradeBan"]);
		// A refused key falls back to the XML and still gets the counts, while a null key goes
		// straight to the XML.
		Assert.Equal("Steam Community XML · VAC: 2, Game Ban: 1", Scanner.QueryBans(Input.Banned, "WRONG-KEY")["note"]);
		Assert.Equal("Steam Community XML · VAC: 0, Game Ban: 0", Scanner.QueryBans(Input.Clean, null)["note"]);
	}

	[Fact]
	public void ApiKey_SavedKeyIsReadAtTheNextStart()
	{
		Scanner.SaveApiKey("MY-STEAM-KEY");
		Assert.Equal("MY-STEAM-KEY", Scanner.ReadApiKey());
		// Saving null clears the key, and reading it back then gives an empty string, not null.
		Scanner.SaveApiKey(null);
		Assert.Equal("", Scanner.ReadApiKey());
	}
}
