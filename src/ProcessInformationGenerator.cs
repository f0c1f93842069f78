/*
 * Attaches the managed debugger engine to a process, records every thread's call stack and
 * detaches again. It then builds a text report that groups threads with identical stacks: their
 * summary lines come first, followed once by the shared stack. One static engine instance serves
 * every process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Samples.Debugging.MdbgEngine;

namespace ConsoleShell
{
	public static class ProcessInformationGenerator
	{
		public static readonly MDbgEngine _engine = new MDbgEngine();

		public static string CreateProcessInformation(Process process)
		{
			string debugInterfaceVersion = MdbgVersionPolicy.GetDefaultAttachVersion(process.Id);

			var sb = new StringBuilder();
			sb.AppendLine("---");
			// The " *32" marker comes from SystemInfo.IsWow64, so it reflects this tool's own
			// bitness rather than the target's.
			sb.AppendLine(String.Format("{0} {1}{2} {3}", process.Id, process.MainModule.FileName, SystemInfo.IsWow64 ? " *32" : String.Empty, debugInterfaceVersion));
			sb.AppendLine("---");

			MDbgProcess attachedProcess = null;
			Dictionary<string, List<string>> stackList;
			try
			{
				attachedProcess = _engine.Attach(process.Id, debugInterfaceVersion);
				attachedProcess.Go().WaitOne();
				// Refresh updates the Process snapshot so that its thread list can be matched
				// against the debugger's threads.
				process.Refresh();

				stackList = GetThreadInfos(attachedProcess, process);
			}
			finally
			{
				// This runs even if stack collection threw, so the target is not left attached.
				if (attachedProcess != null)
					attachedProcess.Detach();
			}

			foreach (var item in stackList)
			{
				foreach (var thread in item.Value)
				{
					sb.AppendLine(thread);
				}
				sb.AppendLine(item.Key);
			}

			return sb.ToString();
		}

		private static Dictionary<string, List<string>> GetThreadInfos(MDbgProcess attachedProcess, Process process)
		{
			var dict = process.Threads.Cast<ProcessThread>().ToDictionary(i => i.Id);

			var stackList = new Dictionary<string, List<string>>();

			foreach (MDbgThread thread in attachedProcess.Threads)
			{
				// The indexer throws KeyNotFoundException when a debugger thread id is not in the
				// refreshed snapshot.
				var threadInfo = dict[thread.Id];

				// The wait reason prints only for waiting threads and is blank otherwise; "hh"
				// gives a 12-hour clock.
				string threadLine = String.Format("{0}, ({1}, {2}, {3}, {4:d} {4:hh:mm:ss.ffff}): {5}", thread.Id, threadInfo.Id, threadInfo.ThreadState, threadInfo.ThreadState == ThreadState.Wait ? (ThreadWaitReason?)threadInfo.WaitReason : null, threadInfo.StartTime, threadInfo.TotalProcessorTime);

				var sb = new StringBuilder();
				foreach (MDbgFrame frame in thread.Frames)
				{
					sb.AppendLine(frame.Function == null ? "(unknown)" : frame.Function.FullName);
					if (frame.SourcePosition != null)
					{
						sb.AppendLine(String.Format("\t{0}:{1}", Path.GetFileName(frame.SourcePosition.Path), frame.SourcePosition.Line));
					}
				}

				// The full stack text is the grouping key, so only threads whose frame lists match
				// exactly share an entry.
				string stackKey = sb.ToString();
				List<string> threadLines;
				if (!stackList.TryGetValue(stackKey, out threadLines))
				{
					threadLines = new List<string>();
					stackList.Add(stackKey, threadLines);
				}

				threadLines.Add(threadLine);
			}
			return stackList;
		}
	}
}
