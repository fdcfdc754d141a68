using System;

/// <summary>
/// Memory figures of the running process for log lines.
/// </summary>
public static class MemoryManager
{
	/// <summary>
	/// A short text such as "Memory: managed 12MiB, process 80MiB".
	/// </summary>
	public static string GetMemoryUsage()
	{
		long managed = GC.GetTotalMemory(false);
		long process = Environment.WorkingSet;
		return "Memory: managed " + LogUtil.B2S(managed) + ", process " + LogUtil.B2S(process);
	}
}
