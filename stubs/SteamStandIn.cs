// Stands in for the Steam Web API (api.steampowered.com) and Steam Community (steamcommunity.com)
// servers that Scanner calls. A loopback HTTP server answering from a data file of accepted API keys
// and players (steam-players.json), with only the fields that Scanner reads:
//   /ISteamUser/GetPlayerBans/v1/?key=K&steamids=ID   JSON bans; 403 for a key not in the file
//   /profiles/<id64>/?xml=1, /id/<name>/?xml=1        profile XML; an <error> answer for an unknown player
// Run: mono SteamStandIn.exe <port> <data file>; Scanner reaches it through the environment variables
// STEAM_API_BASE and STEAM_COMMUNITY_BASE = http://127.0.0.1:<port>.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

public static class SteamStandIn
{
	public static HttpListener Start(int port, string dataFile)
	{
		JavaScriptSerializer json = new JavaScriptSerializer();
		Dictionary<string, object> data = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(dataFile));
		List<string> keys = ((ArrayList)data["apiKeys"]).Cast<string>().ToList();
		List<Dictionary<string, object>> players = ((ArrayList)data["players"]).Cast<Dictionary<string, object>>().ToList();

		HttpListener listener = new HttpListener();
		listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		listener.Start();
		new Thread(() =>
		{
			while (listener.IsListening)
			{
				HttpListenerContext c;
				try { c = listener.GetContext(); } catch { return; }
				string path = c.Request.Url.AbsolutePath.TrimEnd('/'), body, type = "text/xml; charset=utf-8";
				if (path == "/ISteamUser/GetPlayerBans/v1")
				{
					type = "application/json";
					Dictionary<string, object> p = players.FirstOrDefault(x => (string)x["steamId"] == c.Request.QueryString["steamids"]);
					if (!keys.Contains(c.Request.QueryString["key"] ?? "")) { c.Response.StatusCode = 403; body = "Forbidden"; }
					else body = json.Serialize(new Dictionary<string, object> { { "players", p == null ? new object[0] : new object[] {
						new Dictionary<string, object> { { "VACBanned", p["vacBanned"] }, { "NumberOfVACBans", p["vacBans"] },
							{ "NumberOfGameBans", p["gameBans"] }, { "CommunityBanned", p["communityBanned"] }, { "EconomyBan", p["economyBan"] } } } } });
				}
				else
				{
					Match m = Regex.Match(path, "^/(profiles|id)/([^/]+)$");
					Dictionary<string, object> p = !m.Success ? null : players.FirstOrDefault(x =>
						m.Groups[1].Value == "profiles" ? (string)x["steamId"] == m.Groups[2].Value
						: string.Equals((string)x["vanity"], m.Groups[2].Value, StringComparison.OrdinalIgnoreCase));
					body = p == null ? "<?xml version=\"1.0\" encoding=\"UTF-8\"?><response><error><![CDATA[The specified profile could not be found.]]></error></response>"
						: "<?xml version=\"1.0\" encoding=\"UTF-8\"?><profile><steamID64>" + p["steamId"] + "</steamID64>" +
						"<steamID><![CDATA[" + p["persona"] + "]]></steamID><avatarFull><![CDATA[" + p["avatar"] + "]]></avatarFull>" +
						"<vacBanned>" + Flag(p["vacBanned"]) + "</vacBanned><numberOfVACBans>" + p["vacBans"] + "</numberOfVACBans>" +
						"<numberOfGameBans>" + p["gameBans"] + "</numberOfGameBans><communityBanned>" + Flag(p["communityBanned"]) +
						"</communityBanned><economyBan>" + p["economyBan"] + "</economyBan></profile>";
				}
				byte[] bytes = Encoding.UTF8.GetBytes(body);
				c.Response.ContentType = type;
				c.Response.ContentLength64 = bytes.Length;
				c.Response.OutputStream.Write(bytes, 0, bytes.Length);
				c.Response.Close();
			}
		}) { IsBackground = true }.Start();
		return listener;
	}

	static string Flag(object b) { return (bool)b ? "1" : "0"; }

	static void Main(string[] args)
	{
		Start(int.Parse(args[0]), args[1]);
		Console.WriteLine("Steam stand-in: http://127.0.0.1:" + args[0] + "/");
		Thread.Sleep(Timeout.Infinite);
	}
}
