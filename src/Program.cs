using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// VALOR CHECKER — приложение с интерфейсом на WebView2.
//
// runtime/*.dll распаковываются из exe один раз — в %LOCALAPPDATA%\ValorChecker\runtime,
// если их нет рядом с exe.
static class Program
{
    static string appDir;      // папка, где лежит exe
    static string runtimeDir;  // папка с dll WebView2

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool SetDllDirectory(string lpPathName);

    [STAThread]
    static void Main()
    {
        try
        {
            appDir  = Path.GetDirectoryName(Application.ExecutablePath);
            runtimeDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ValorChecker", "runtime");

            // dll WebView2 ищем: сначала рядом с exe, иначе — в runtime.
            // По этой же папке будет найден WebView2Loader.dll (LoadLibrary).
            bool nearby = File.Exists(Path.Combine(appDir, "Microsoft.Web.WebView2.Core.dll"));
            // Only the Core dll is checked. The other two are assumed to sit beside it.
            string wvDir = nearby ? appDir : runtimeDir;

            if (!nearby)
            {
                Directory.CreateDirectory(runtimeDir);
                Extract("wv2core",  "Microsoft.Web.WebView2.Core.dll");
                Extract("wv2forms", "Microsoft.Web.WebView2.WinForms.dll");
                Extract("wv2loader","WebView2Loader.dll");
            }
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;

            // Путь к dll задаём явно.
            SetDllDirectory(wvDir);
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            // Prepending puts wvDir ahead of every other PATH entry. An unset PATH yields just
            // "wvDir;".
            Environment.SetEnvironmentVariable("PATH", wvDir + ";" + path);

            Application.EnableVisualStyles();
            // This must run before any window is created, or it throws.
            Application.SetCompatibleTextRenderingDefault(false);
            RunApp();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Не удалось запустить VALOR CHECKER:\n\n" + ex.Message,
                "VALOR CHECKER", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // MainForm ссылается на dll WebView2 — он должен компилироваться
    // после AssemblyResolve, иначе JIT сразу свалится на загрузке сборок.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void RunApp()
    {
        Application.Run(new MainForm());
    }

    static void Extract(string resource, string fileName)
    {
        string dest = Path.Combine(runtimeDir, fileName);
        using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
        {
            if (s == null) throw new Exception("Ресурс не найден: " + resource);
            // A file of the same length is treated as already unpacked and left as is. Any other
            // length is overwritten, so a partly written file is redone on the next start.
            if (File.Exists(dest) && new FileInfo(dest).Length == s.Length) return;
            using (var f = File.Create(dest)) s.CopyTo(f);
        }
    }

    static Assembly Resolve(object sender, ResolveEventArgs args)
    {
        try
        {
            // The display name is cut to its simple name, e.g. "Microsoft.Web.WebView2.Core,
            // Version=…" becomes "Microsoft.Web.WebView2.Core.dll".
            string name = new AssemblyName(args.Name).Name + ".dll";

            // 1) dll рядом с exe
            string nearby = Path.Combine(appDir, name);
            if (File.Exists(nearby)) return Assembly.LoadFrom(nearby);

            // 2) dll, вшитые в exe, распакованные в runtime
            string rt = Path.Combine(runtimeDir, name);
            if (File.Exists(rt)) return Assembly.LoadFrom(rt);
        }
        catch { }
        // Null lets the default load failure happen. Load errors caught above also end here.
        return null;
    }
}
