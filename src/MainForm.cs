/*
 * Hosts a WebView2 page loaded from the exe's embedded index.html and relays JSON messages between
 * that page and Scanner. Once the core is ready on Load, every page message goes to OnMessage.
 * OnMessage answers init at once and hands scan and steam checks to Work, which runs them on a
 * background thread. Results, progress and errors all return through Send, which serializes on the
 * calling thread and posts on the window thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// Главное окно: WebView2 показывает страницу из ресурсов exe,
// её сообщения передаются в Scanner, ответы уходят обратно на страницу.
public class MainForm : Form
{
	readonly WebView2 web = new WebView2();
	readonly JavaScriptSerializer json = new JavaScriptSerializer();

	public MainForm()
	{
		Text = "VALOR CHECKER";
		Width = 1280;
		Height = 860;
		web.Dock = DockStyle.Fill;
		Controls.Add(web);
		// CoreWebView2 is null until EnsureCoreWebView2Async completes, so the message handler is
		// attached and the page loaded only after the await. Load also runs after the window
		// handle exists, which Send's BeginInvoke needs.
		Load += async delegate
		{
			await web.EnsureCoreWebView2Async(null);
			web.CoreWebView2.WebMessageReceived += OnMessage;
			// GetManifestResourceStream finds the page only by its exact manifest resource name.
			using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("index.html"))
			using (StreamReader r = new StreamReader(s))
				web.CoreWebView2.NavigateToString(r.ReadToEnd());
		};
	}

	// Страница → программа: {cmd:"init"}, {cmd:"scan", full, apiKey, options}, {cmd:"steam", input, apiKey}.
	void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
	{
		// JavaScriptSerializer turns JSON objects into Dictionary<string, object> and JSON
		// booleans into bool. That is why the nested options can be cast straight to a dictionary
		// and each value goes through Convert.
		Dictionary<string, object> m = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
		string cmd = Convert.ToString(m["cmd"]);
		if (cmd == "init")
		{
			// init returns before any key is saved, so it only reports the stored key and the
			// admin state.
			Send(Scanner.D("type", "init", "apiKey", Scanner.ReadApiKey(), "admin", Scanner.IsAdmin()));
			return;
		}
		// Every command other than init must carry apiKey. The key is saved before dispatch, so
		// even a Steam-only check stores the page's latest key.
		string key = Convert.ToString(m["apiKey"]);
		Scanner.SaveApiKey(key);
		if (cmd == "scan")
		{
			bool full = Convert.ToBoolean(m["full"]);
			Dictionary<string, object> o = (Dictionary<string, object>)m["options"];
			AppOptions opt = new AppOptions
			{
				Prefetch = Convert.ToBoolean(o["prefetch"]),
				History = Convert.ToBoolean(o["history"]),
				Bam = Convert.ToBoolean(o["bam"]),
				Downloads = Convert.ToBoolean(o["downloads"])
			};
			// The progress callback runs on the worker thread, and Send moves each update to the
			// window thread.
			Work("result", () => Scanner.Run(key, full, opt,
				(p, text) => Send(Scanner.D("type", "progress", "p", p, "text", text))));
		}
		else if (cmd == "steam")
		{
			string input = Convert.ToString(m["input"]);
			Work("steam", () => Scanner.CheckSteam(input, key));
		}
	}

	// Проверка идёт в фоновом потоке, чтобы окно не зависало.
	void Work(string type, Func<Dictionary<string, object>> job)
	{
		new Thread(() =>
		{
			// job() runs on this worker thread. Any exception becomes an error message carrying
			// only its Message text, so each job sends exactly one reply.
			try { Send(Scanner.D("type", type, "data", job())); }
			catch (Exception ex) { Send(Scanner.D("type", "error", "text", ex.Message)); }
		}) { IsBackground = true }.Start();
	}

	// Программа → страница: {type:"init"|"progress"|"result"|"steam"|"error", ...}, всегда в потоке окна.
	void Send(Dictionary<string, object> msg)
	{
		string text = json.Serialize(msg);
		// CoreWebView2 may only be used on the thread that created it, so the post is queued onto
		// the window thread, while serialization already happened on the caller's thread.
		BeginInvoke((Action)(() => web.CoreWebView2.PostWebMessageAsJson(text)));
	}
}
