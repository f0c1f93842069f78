/*
 * Lists processes that have a CLR loaded when run without arguments. Given ids or names, it prints
 * a debugger-based thread report for each matching process. Any exception is printed and gives
 * exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace ConsoleShell
{
	class Program
	{
		static int Main(string[] args)
		{
			try
			{
				Console.OutputEncoding = System.Text.Encoding.UTF8;

				var startupArguments = new StartupArguments(args);
			
				if (startupArguments.ProcessIds.Length == 0 && startupArguments.ProcessNames.Length == 0)
					DisplayProcessList();
				else
					DisplayProcessInfos(startupArguments.ProcessIds, startupArguments.ProcessNames);

				return 0;
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.ToString());
				return 1;
			}
		}

		private static void DisplayProcessList()
		{
			foreach (var process in EnumerateProcesses())
			{
				// The marker depends only on this tool's bitness, so it is the same on every row.
				Console.WriteLine("{0}\t{1}{3}\t{2}{3}", process.Id, process.ProcessName, process.MainModule.FileName, SystemInfo.IsWow64 ? " *32" : String.Empty);
			}
		}

		private static void DisplayProcessInfos(int[] processIds, string[] processNames)
		{
			Console.WriteLine("{0} {1}", Environment.OSVersion.Version, SystemInfo.Platform);

			// A process matching both an id and a name is still reported once; names compare
			// case-insensitively under the current culture.
			var processesToInclude = EnumerateProcesses().Where(p => processIds.Any(id => id == p.Id) || processNames.Any(pn => String.Compare(pn, p.ProcessName, StringComparison.CurrentCultureIgnoreCase) == 0));

			bool first = true;
			foreach (var process in processesToInclude)
			{
				// Blank lines go between reports, never before the first one.
				if (!first)
					Console.WriteLine();

				Console.WriteLine(ProcessInformationGenerator.CreateProcessInformation(process));

				first = false;
			}
		}

		public static IEnumerable<Process> EnumerateProcesses()
		{
			foreach (Process p in Process.GetProcesses())
			{
				// Skips this tool's own process.
				if (Process.GetCurrentProcess().Id == p.Id)
					continue;
				try
				{
					var clrMetaHost = new Microsoft.Samples.Debugging.CorDebug.CLRMetaHost();
					var runtimes = clrMetaHost.EnumerateLoadedRuntimes(p.Id);
					// Processes with no loaded runtime, and those where enumeration throws, are
					// left out; the sequence is lazy, so this runs as callers iterate.
					if (!runtimes.GetEnumerator().MoveNext())
						continue;
				}
				catch
				{
					continue;
				}
				yield return p;
			}
		}
	}
}
