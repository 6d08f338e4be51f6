using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Tests that attach to the one shared calculator must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs stubs/bin/emulator, the stand-in for the running emulator, for the length of a test.
/// </summary>
sealed class StandInEmulator : IDisposable
{
	public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
	Process Process;
	System.Threading.Tasks.Task<string> Line;

	static string FindRoot(string dir)
	{
		return Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
	}

	public StandInEmulator(byte[] lcd)
	{
		string file = Path.GetTempFileName();
		File.WriteAllBytes(file, lcd);
		ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Root, "stubs/bin/emulator"), file);
		info.UseShellExecute = false;
		info.RedirectStandardOutput = true;
		this.Process = Process.Start(info);
		Assert.Equal("running", this.ReadLine());
		File.Delete(file);
	}

	/// <summary>
	/// The emulator's next line, such as "key 65 down".
	/// </summary>
	public string ReadLine()
	{
		if (this.Line == null) this.Line = this.Process.StandardOutput.ReadLineAsync();
		if (!this.Line.Wait(5000)) return "(nothing)";
		string line = this.Line.Result;
		this.Line = null;
		return line;
	}

	public void Dispose()
	{
		Process.Start("kill", "-TERM " + this.Process.Id).WaitForExit();
		this.Process.WaitForExit();
	}
}
