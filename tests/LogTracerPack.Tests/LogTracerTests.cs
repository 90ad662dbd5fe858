/*
 * Tests LogTracer and Crypt against real files in a temporary folder. Traced lines reach the file
 * later than the trace call, either in the background or on StopLog, so each test either polls
 * with WaitForLines or calls StopLog before reading. Together the tests cover line layout, the
 * debug and tracing switches, StartLog restarting after StopLog, encryption, log removal, size
 * splitting and age cleanup, and ordering under load.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using LogTracerPack;
using Xunit;

// Crypt.keyFile is static and one test changes the current folder: the tests stay in one class, so they never run at once.
public class LogTracerTests
{
	/// <summary>
	/// xUnit creates a new instance of the class for each test, so every test gets its own folder.
	/// </summary>
	private readonly string dir = Directory.CreateTempSubdirectory("logtracer").FullName;

	private static string[] WaitForLines(string file, int count)
	{
		// Polls at most 50 times, 100 ms apart (about five seconds), until the file has at least
		// count lines.
		for (int i = 0; i < 50 && !(File.Exists(file) && File.ReadAllLines(file).Length >= count); i++) Thread.Sleep(100);
		// Returns whatever is present, or an empty array, so the caller's assert reports the
		// shortfall.
		return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
	}

	[Fact]
	public void PlainLog_IsWrittenByTheTimerAndByStopLog()
	{
		string file = Path.Combine(dir, "app.log");
		var lt = new LogTracer(file, true, false);
		lt.Trace_Information("info");
		// This line is read before StopLog, so it must have been written in the background.
		Assert.Matches(@"^\[INFO\] .+:\d{1,3} : info$", Assert.Single(WaitForLines(file, 1)));
		lt.Trace("plain");
		lt.Trace("typed", "T");
		lt.Trace("bare", "T", false);
		lt.Trace_Warning("WARN");
		lt.Trace_Error("ERR");
		lt.Trace_Start("START");
		lt.Trace_Stop("STOP");
		lt.Trace_New_Line();
		lt.StopLog();
		string[] lines = File.ReadAllLines(file);
		// There is one line for the info call and one for each of the eight calls after it;
		// Trace_New_Line gives the empty ninth line.
		Assert.Equal(9, lines.Length);
		Assert.Matches(@"^[^\[].*:\d{1,3} : plain$", lines[1]);
		Assert.Matches(@"^\[T\] .+:\d{1,3} : typed$", lines[2]);
		// With false as the third argument, the location part before the colon is left out.
		Assert.Equal("[T] : bare", lines[3]);
		string[] kinds = { "WARN", "ERR", "START", "STOP" };
		for (int i = 0; i < 4; i++) Assert.Matches($@"^\[{kinds[i]}\] .+:\d{{1,3}} : {kinds[i]}$", lines[i + 4]);
		Assert.Equal("", lines[8]);
	}

	[Fact]
	public void DebugLines_AreWrittenOnlyInDebugMode()
	{
		foreach (bool debug in new[] { true, false })
		{
			var lt = new LogTracer(Path.Combine(dir, debug + ".log"), true, debug);
			lt.Trace_Debug("d");
			lt.Trace_Information("i");
			lt.StopLog();
		}
		Assert.Matches(@"^\[DEBUG\] .+ : d$", File.ReadAllLines(Path.Combine(dir, "True.log"))[0]);
		// Only the first word of each line is compared, so a single "[INFO]" proves the debug line
		// was dropped.
		Assert.Equal(new[] { "[INFO]" }, File.ReadAllLines(Path.Combine(dir, "False.log")).Select(l => l.Split(' ')[0]));
	}

	[Fact]
	public void TracingOff_WritesNothing()
	{
		string file = Path.Combine(dir, "off.log");
		var lt = new LogTracer(file, false, true);
		lt.Trace_Information("i");
		lt.Trace_Debug("d");
		lt.StopLog();
		Assert.False(File.Exists(file));
	}

	[Fact]
	public void StopLog_WritesTheQueueAndStopsTheTimer_StartLogRestartsIt()
	{
		string file = Path.Combine(dir, "app.log");
		var lt = new LogTracer(file, true, false);
		lt.StopLog();
		// The background writing is stopped here, so this line stays queued: 400 ms later the file
		// still does not exist.
		lt.Trace("a", "", false);
		Thread.Sleep(400);
		Assert.False(File.Exists(file));
		lt.StopLog();
		Assert.Equal(new[] { "a" }, File.ReadAllLines(file));
		lt.Trace("b", "", false);
		lt.StartLog();
		Assert.Equal(new[] { "a", "b" }, WaitForLines(file, 2));
		lt.StopLog();
	}

	[Fact]
	public void EncryptedLog_DecryptsLineByLine()
	{
		string file = Path.Combine(dir, "secret.log");
		var lt = new LogTracer(file, true, false, "secret");
		lt.Trace_Information("password changed for user Zoë");
		lt.StopLog();
		string line = Assert.Single(File.ReadAllLines(file));
		// The line must hold no readable text, yet decrypt to the normal layout, non-ASCII letter
		// included.
		Assert.DoesNotContain("password", line);
		Assert.Matches(@"^\[INFO\] .+:\d{1,3} : password changed for user Zoë$", new Crypt("secret").DecryptString(line));
	}

	[Fact]
	public void Crypt_RoundTrips_WrongKeyAndEmptyGiveTheInputBack()
	{
		var crypt = new Crypt("secret");
		string cipher = crypt.EncryptString("hello world");
		Assert.Equal("hello world", crypt.DecryptString(cipher));
		// A wrong key hands back the ciphertext unchanged rather than throwing.
		Assert.Equal(cipher, new Crypt("another key").DecryptString(cipher));
		Assert.Equal("", new Crypt("secret").DecryptString(""));
	}

	[Fact]
	public void RemoveOld_DeletesTheExistingLog()
	{
		string file = Path.Combine(dir, "app.log");
		File.WriteAllText(file, "old\n");
		// Nothing is traced, so StopLog does not recreate the deleted file.
		new LogTracer(file, true, false).StopLog();
		Assert.False(File.Exists(file));
	}

	[Fact]
	public void KeptLog_GivenByBareName_IsSplitBySize_OldLogsErased_ZeroTurnsBothOff()
	{
		string cwd = Directory.GetCurrentDirectory();
		string big = new string('x', 1_300_000) + "\n";
		void WriteOld(string name) { File.WriteAllText(name, "old\n"); File.SetLastWriteTime(name, DateTime.Now.AddDays(-30)); }
		// The bare names below resolve against the current folder; finally restores it for the
		// other tests.
		Directory.SetCurrentDirectory(dir);
		try
		{
			File.WriteAllText("svc.log", big);
			WriteOld("svc_old.log");
			WriteOld("other.log");
			// 1,300,001 bytes is about 1.24 by ConvertBytesToMegabytes, above the limit of 1, so
			// svc.log gets renamed with a 14-digit stamp. svc_old.log, 30 days old, is erased,
			// while other.log does not match the log's name and stays.
			new LogTracer("svc.log", true, false, "", false, 1, 7).StopLog();
			Assert.Matches(@"^svc_\d{14}\.log$", Path.GetFileName(Assert.Single(Directory.GetFiles(".", "svc*.log"))));
			Assert.True(File.Exists("other.log"));

			File.WriteAllText("svc.log", big);
			WriteOld("svc_old.log");
			var kept = new LogTracer("svc.log", true, false, "", false, 0, 0);
			kept.Trace("appended", "", false);
			kept.StopLog();
			// The three files are svc.log, the new svc_old.log and the stamped file from the first
			// round.
			Assert.Equal(3, Directory.GetFiles(".", "svc*.log").Length);
			Assert.Equal(new[] { big.Trim(), "appended" }, File.ReadAllLines("svc.log"));
		}
		finally
		{
			Directory.SetCurrentDirectory(cwd);
		}
	}

	[Fact]
	public void ManyLinesTracedQuickly_AreAllWrittenOnceInOrder()
	{
		string file = Path.Combine(dir, "many.log");
		var lt = new LogTracer(file, true, false);
		// 200,000 lines are queued far faster than they are written; each must appear once, in
		// order.
		for (int i = 0; i < 200000; i++) lt.Trace(i.ToString(), "", false);
		lt.StopLog();
		Assert.Equal(Enumerable.Range(0, 200000).Select(i => i.ToString()), File.ReadAllLines(file));
	}

	[Fact]
	public void Helpers_ConvertBytesAndStampTheTime()
	{
		// 1,572,864 / 1,048,576 = 1.5.
		Assert.Equal(1.5, LogTracer.ConvertBytesToMegabytes(1572864));
		DateTime stamp = DateTime.ParseExact(LogTracer.GetBKTimeStamp(), "yyyyMMddHHmmss", null);
		Assert.InRange(stamp, DateTime.Now.AddMinutes(-1), DateTime.Now);
	}

	[Theory]
	[InlineData("year", 2)]
	[InlineData("month", 24)]
	[InlineData("day", 730)]
	[InlineData("hour", 17520)]
	[InlineData("minute", 1051200)]
	[InlineData("second", 63072000)]
	[InlineData("week", 0)]
	public void DateDiff_CountsTheNamedUnit(string unit, double expected)
	{
		DateTime start = new DateTime(2024, 1, 1);
		// 730 days × 24 = 17,520 hours × 60 = 1,051,200 minutes × 60 = 63,072,000 seconds. The
		// unhandled unit "week" yields 0, and values are compared to six decimal places.
		Assert.Equal(expected, LogTracer.DateDiff(unit, start, start.AddDays(730)), 6);
	}
}
