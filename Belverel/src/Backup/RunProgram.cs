/*
 * Starts the program named by Program, with expanded CommandLine arguments when given, and blocks
 * until it exits, returning 0; returns -1 when Program is absent.
 */
using System.Diagnostics;

namespace Belverel.Backup
{
	[TaskAttribute("RunProgram")]
	public class RunProgram : TaskAction
	{
		public RunProgram() : base() {}
		
		public override int Execute(Task task)
		{
			NV pProgram = task.FindParameter("Program");
			NV pCmdLine = task.FindParameter("CommandLine");

			if (pProgram != null)
			{
				ProcessStartInfo ps = new ProcessStartInfo(ExpandControlCommands(task, pProgram.GetString()));

				if (pCmdLine != null)
				{
					ps.Arguments = ExpandControlCommands( task, pCmdLine.GetString());
				}

				using (Process p = Process.Start(ps))
				// Polls every half second until the process has exited.
				while (!p.HasExited)
				{
					p.WaitForExit(500);
				}

				return 0;
			}
			return -1;
		}
	}
}
