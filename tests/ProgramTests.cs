/*
 * Checks through reflection that Program.Extract writes each embedded WebView2 DLL, byte for byte,
 * into its runtime folder. The private static runtimeDir is first pointed at a new temp folder. A
 * short file already sits there under the loader's name, so the last extraction must replace it
 * rather than keep it.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

public class ProgramTests
{
	[Fact]
	public void Start_UnpacksTheThreeWebView2DllsFromTheExe_AndRedoesAPartlyWrittenOne()
	{
		Type program = typeof(Scanner).Assembly.GetType("Program");
		string runtime = Path.Combine(Path.GetTempPath(), "valor-runtime-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(runtime);
		program.GetField("runtimeDir", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, runtime);
		File.WriteAllText(Path.Combine(runtime, "WebView2Loader.dll"), "partly");
		MethodInfo extract = program.GetMethod("Extract", BindingFlags.NonPublic | BindingFlags.Static);

		string here = AppDomain.CurrentDomain.BaseDirectory;
		foreach (string[] r in new[] { new[] { "wv2core", "Microsoft.Web.WebView2.Core.dll", "" },
			new[] { "wv2forms", "Microsoft.Web.WebView2.WinForms.dll", "" },
			new[] { "wv2loader", "WebView2Loader.dll", @"runtimes/win-x64/native" } })
		{
			// The second argument names the file that must then appear in runtimeDir.
			extract.Invoke(null, new object[] { r[0], r[1] });
			// r[2] is the subfolder of the test output that holds the reference copy; only the
			// native loader lives under runtimes/win-x64/native.
			Assert.Equal(File.ReadAllBytes(Path.Combine(here, r[2], r[1])), File.ReadAllBytes(Path.Combine(runtime, r[1])));
		}
	}
}
