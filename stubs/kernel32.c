/* Stands in for kernel32.dll's SetDllDirectory under Mono on Linux (see Program.exe.config here).
   There is no DLL search path to set: WebView2's stand-in assemblies are managed only. */
int SetDllDirectory(const void *path)
{
	(void)path;
	return 1;
}
