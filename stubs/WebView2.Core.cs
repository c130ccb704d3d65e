// Stands in for Microsoft.Web.WebView2.Core.dll (the WebView2 browser engine, a renderer that is not
// rebuilt here), with only the members that MainForm calls. The page goes to a real browser instead:
// it is served on http://127.0.0.1:<WEBVIEW2_PORT, default 8770>/ with a short script that gives it
// window.chrome.webview — postMessage is an HTTP POST to /post, and the program's messages come back
// by long poll on /poll?from=<how many the page has had>. WebMessageReceived is raised on the window's thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

[assembly: AssemblyVersion("1.0.2903.40")]
[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
	public class CoreWebView2Environment { }

	public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
	{
		internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
		public string WebMessageAsJson { get; private set; }
	}

	public class CoreWebView2
	{
		const string Bridge = @"<script>
window.chrome = window.chrome || {};
chrome.webview = (function () {
  var handlers = [], next = NEXT;
  function poll() {
    fetch('/poll?from=' + next).then(function (r) { return r.json(); }).then(function (list) {
      next += list.length;
      list.forEach(function (m) { handlers.forEach(function (h) { h({ data: m }); }); });
      poll();
    }, function () { setTimeout(poll, 1000); });
  }
  poll();
  return {
    postMessage: function (m) { fetch('/post', { method: 'POST', body: JSON.stringify(m) }); },
    addEventListener: function (type, h) { if (type === 'message') handlers.push(h); }
  };
})();
</script>";

		readonly Action<Action> onUiThread;
		readonly List<string> toPage = new List<string>();
		string html = "";

		public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

		internal CoreWebView2(Action<Action> onUiThread)
		{
			this.onUiThread = onUiThread;
			string address = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("WEBVIEW2_PORT") ?? "8770") + "/";
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(address);
			listener.Start();
			Console.WriteLine("Страница: " + address);
			new Thread(() =>
			{
				while (true)
				{
					HttpListenerContext c = listener.GetContext();
					ThreadPool.QueueUserWorkItem(_ => Serve(c));
				}
			}) { IsBackground = true }.Start();
		}

		public void NavigateToString(string htmlContent) { html = htmlContent; }

		public void PostWebMessageAsJson(string webMessageAsJson)
		{
			lock (toPage) { toPage.Add(webMessageAsJson); Monitor.PulseAll(toPage); }
		}

		void Serve(HttpListenerContext c)
		{
			string path = c.Request.Url.AbsolutePath, body = "";
			if (path == "/post")
			{
				string json = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
				onUiThread(() =>
				{
					EventHandler<CoreWebView2WebMessageReceivedEventArgs> h = WebMessageReceived;
					if (h != null) h(this, new CoreWebView2WebMessageReceivedEventArgs(json));
				});
			}
			else if (path == "/poll")
			{
				int from = int.Parse(c.Request.QueryString["from"]);
				lock (toPage)
				{
					if (toPage.Count <= from) Monitor.Wait(toPage, 20000);
					body = "[" + string.Join(",", toPage.Skip(from)) + "]";
				}
				c.Response.ContentType = "application/json";
			}
			else
			{
				lock (toPage) body = html.Replace("<head>", "<head>" + Bridge.Replace("NEXT", toPage.Count.ToString()));
				c.Response.ContentType = "text/html; charset=utf-8";
			}
			byte[] bytes = Encoding.UTF8.GetBytes(body);
			c.Response.ContentLength64 = bytes.Length;
			c.Response.OutputStream.Write(bytes, 0, bytes.Length);
			c.Response.Close();
		}
	}
}
