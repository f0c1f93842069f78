/*
 * Starts the built ConsoleShell.dll under dotnet as a child process and checks its standard output
 * and exit code, with this test process as the target it lists or inspects. Run passes the
 * arguments, collects the whole output and returns it with the exit code. Each test builds its
 * expected text from the current process's id, name, main module path and runtime version.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace ConsoleShell.Tests
{
	// Runs the built program as its users do, against this test host: one run at a time, so all in one class.
	public class ProgramTests
	{
		private static readonly Process TestHost = Process.GetCurrentProcess();

		/// <summary>
		/// The block expected for the inspected target; for a process with id 4321 it begins
		/// "---\n4321 " and ends with the runtime version prefixed by "v".
		/// </summary>
		private static readonly string Header = String.Format("---\n{0} {1} v{2}\n---\n", TestHost.Id, TestHost.MainModule.FileName, Environment.Version);

		private static string Run(string directory, string arguments, out int exitCode)
		{
			var startInfo = new ProcessStartInfo("dotnet", String.Format("\"{0}\" {1}", Path.Combine(directory, "ConsoleShell.dll"), arguments)) { RedirectStandardOutput = true };
			using (var process = Process.Start(startInfo))
			{
				// The output is read to the end before waiting, so the child cannot stall on a
				// full pipe while the test waits for it to exit.
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				exitCode = process.ExitCode;
				return output;
			}
		}

		[Fact]
		public void ListHasTestHost()
		{
			int exitCode;
			string output = Run(AppContext.BaseDirectory, "", out exitCode);

			Assert.Equal(0, exitCode);
			// The leading newline added to the output lets the row match even when it is the first
			// line.
			Assert.Contains(String.Format("\n{0}\t{1}\t{2}\n", TestHost.Id, TestHost.ProcessName, TestHost.MainModule.FileName), "\n" + output);
		}

		[Fact]
		public void StacksByIdGroupThreadsWithOneStack()
		{
			using (var release = new ManualResetEvent(false))
			{
				var threads = Enumerable.Range(0, 2).Select(i => new Thread(() => Park(release))).ToList();
				threads.ForEach(t => t.Start());
				// Waits until both threads are blocked in Park, so their stacks are read while
				// parked there.
				SpinWait.SpinUntil(() => threads.All(t => t.ThreadState == System.Threading.ThreadState.WaitSleepJoin));

				int exitCode;
				string output = Run(AppContext.BaseDirectory, TestHost.Id.ToString(), out exitCode);
				release.Set();

				Assert.Equal(0, exitCode);
				// The first line holds the OS version and the architecture, where any architecture
				// but X64 reads "Unknown".
				Assert.StartsWith(String.Format("{0} {1}\n", Environment.OSVersion.Version, RuntimeInformation.OSArchitecture == Architecture.X64 ? "X64" : "Unknown"), output);
				Assert.Contains(Header, output);
				Assert.Matches(@"\nConsoleShell\.Tests\.ProgramTests\.StacksByIdGroupThreadsWithOneStack\n\tProgramTests\.cs:\d+\n", output);
				// Two consecutive thread lines, then one shared stack reaching Park, mean both
				// parked threads were grouped under a single stack.
				Assert.Matches(@"\n\d+, \(.*\n\d+, \(.*\n((?!\d+, \().*\n)*?ConsoleShell\.Tests\.ProgramTests\.Park\n", output);
				Assert.Single(Regex.Matches(output, @"ProgramTests\.Park\n"));
			}
		}

		private static void Park(WaitHandle release)
		{
			release.WaitOne();
		}

		[Fact]
		public void StacksByNameInUpperCase()
		{
			int exitCode;
			// The upper-cased name only matches if name lookup ignores case.
			string output = Run(AppContext.BaseDirectory, TestHost.ProcessName.ToUpperInvariant(), out exitCode);

			Assert.Equal(0, exitCode);
			Assert.Contains(Header, output);
		}

		[Fact]
		public void FailurePrintsExceptionAndExitsWithOne()
		{
			string directory = Directory.CreateTempSubdirectory().FullName;
			// Without kernel32.dll beside the program, the run fails; the exception text and exit
			// code 1 are expected.
			foreach (string file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => Path.GetFileName(f) != "kernel32.dll"))
				File.Copy(file, Path.Combine(directory, Path.GetFileName(file)));

			int exitCode;
			string output = Run(directory, "", out exitCode);
			Directory.Delete(directory, true);

			Assert.Equal(1, exitCode);
			Assert.Contains("System.DllNotFoundException", output);
		}
	}
}
