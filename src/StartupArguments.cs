/*
 * Splits command-line arguments into process ids and process names.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ConsoleShell
{
	public class StartupArguments
	{
		public int[] ProcessIds { get; private set; }
		public string[] ProcessNames { get; private set; }

		public StartupArguments(IEnumerable<string> args)
		{
			var pids = new List<int>();
			var pnames = new List<string>();
			int pid;
			foreach (string arg in args)
			{
				// Any argument that parses as an int, "-5" included, counts as an id: "1234
				// notepad" gives ids [1234] and names ["notepad"].
				if (int.TryParse(arg, out pid))
					pids.Add(pid);
				else
					pnames.Add(arg);
			}

			this.ProcessIds = pids.ToArray();
			this.ProcessNames = pnames.ToArray();
		}
	}
}
