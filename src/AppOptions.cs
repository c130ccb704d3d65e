using System.Collections.Generic;

// Параметры полной проверки — флажки на странице.
public class AppOptions
{
	public bool Prefetch { get; set; }
	public bool History { get; set; }   // Recent, RunMRU, UserAssist, ShellBags
	public bool Bam { get; set; }
	public bool Downloads { get; set; } // Загрузки и Temp

	public Dictionary<string, object> ToDict()
	{
		return Scanner.D("prefetch", Prefetch, "history", History, "bam", Bam, "downloads", Downloads);
	}
}
