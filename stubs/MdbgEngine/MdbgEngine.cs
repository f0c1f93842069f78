// Stand-in for Microsoft's MDbg debugger engine (ICorDebug, Windows only): the members that src/ calls,
// handing the real work on to ClrMD (Microsoft.Diagnostics.Runtime), which attaches with ptrace on Linux.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Threading;
using Microsoft.Diagnostics.Runtime;

namespace Microsoft.Samples.Debugging.CorDebug
{
	public class CLRMetaHost
	{
		// The version of each runtime loaded in the process, such as v10.0.12: ClrMD reads the runtime
		// module's own version as 0.0 here, so it is taken from the folder that holds that module.
		public IEnumerable<string> EnumerateLoadedRuntimes(int processId)
		{
			using (var target = DataTarget.AttachToProcess(processId, false))
			{
				return target.ClrVersions.Select(i => "v" + Path.GetFileName(Path.GetDirectoryName(i.ModuleInfo.FileName))).ToList();
			}
		}
	}
}

namespace Microsoft.Samples.Debugging.MdbgEngine
{
	public static class MdbgVersionPolicy
	{
		public static string GetDefaultAttachVersion(int processId)
		{
			return new CorDebug.CLRMetaHost().EnumerateLoadedRuntimes(processId).First();
		}
	}

	public class MDbgEngine
	{
		/// <summary>
		/// The version argument is ignored here and ClrMD attaches to the process as it is, whereas
		/// MDbg uses the version to pick which runtime's debugger to attach with.
		/// </summary>
		public MDbgProcess Attach(int processId, string version)
		{
			return new MDbgProcess(DataTarget.AttachToProcess(processId, true));
		}
	}

	public class MDbgProcess
	{
		private readonly DataTarget _target;
		private readonly ClrRuntime _runtime;

		internal MDbgProcess(DataTarget target)
		{
			_target = target;
			_runtime = target.ClrVersions[0].CreateRuntime();
		}

		public IEnumerable<MDbgThread> Threads
		{
			get { return _runtime.Threads.Where(t => t.IsAlive).Select(t => new MDbgThread(t)); }
		}

		// The process was suspended by the attach: it is stopped and ready to read already.
		public WaitHandle Go()
		{
			return new ManualResetEvent(true);
		}

		public void Detach()
		{
			_runtime.Dispose();
			_target.Dispose();
		}
	}

	public class MDbgThread
	{
		private readonly ClrThread _thread;

		internal MDbgThread(ClrThread thread)
		{
			_thread = thread;
		}

		public int Id
		{
			get { return (int)_thread.OSThreadId; }
		}

		public IEnumerable<MDbgFrame> Frames
		{
			get { return _thread.EnumerateStackTrace().Select(f => new MDbgFrame(f.Method, f.InstructionPointer)); }
		}
	}

	public class MDbgFrame
	{
		public MDbgFunction Function { get; private set; }
		public MDbgSourcePosition SourcePosition { get; private set; }

		internal MDbgFrame(ClrMethod method, ulong instructionPointer)
		{
			if (method == null)
				return;

			this.Function = new MDbgFunction { FullName = String.Format("{0}.{1}", method.Type.Name, method.Name) };
			this.SourcePosition = FindSourcePosition(method, method.GetILOffset(instructionPointer));
		}

		// The sequence point of the IL offset, read from the portable PDB beside the module.
		private static MDbgSourcePosition FindSourcePosition(ClrMethod method, int ilOffset)
		{
			string pdbPath = Path.ChangeExtension(method.Type.Module.Name, ".pdb");
			if (!File.Exists(pdbPath))
				return null;

			using (var provider = MetadataReaderProvider.FromPortablePdbStream(File.OpenRead(pdbPath)))
			{
				var reader = provider.GetMetadataReader();
				var methodHandle = (MethodDefinitionHandle)MetadataTokens.Handle(method.MetadataToken);
				var point = reader.GetMethodDebugInformation(methodHandle).GetSequencePoints().LastOrDefault(p => !p.IsHidden && p.Offset <= ilOffset);
				if (point.Document.IsNil)
					return null;

				return new MDbgSourcePosition { Path = reader.GetString(reader.GetDocument(point.Document).Name), Line = point.StartLine };
			}
		}
	}

	public class MDbgFunction
	{
		public string FullName { get; internal set; }
	}

	public class MDbgSourcePosition
	{
		public string Path { get; internal set; }
		public int Line { get; internal set; }
	}
}
