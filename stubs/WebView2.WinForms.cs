// Stands in for Microsoft.Web.WebView2.WinForms.dll (the WebView2 control; the renderer is not rebuilt
// here), with only the members that MainForm calls. Its CoreWebView2 hands the page to a real browser:
// see WebView2.Core.cs.
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

[assembly: AssemblyVersion("1.0.2903.40")]

namespace Microsoft.Web.WebView2.WinForms
{
	public class WebView2 : Control
	{
		public CoreWebView2 CoreWebView2 { get; private set; }

		public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
		{
			if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(a => BeginInvoke(a));
			return Task.FromResult(0);
		}
	}
}
