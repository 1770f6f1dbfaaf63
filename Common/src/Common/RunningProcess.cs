/*
 * Pairs a started Process with the task that completes with its ProcessResult, so callers can
 * reach the process while awaiting its result.
 */
using System.Diagnostics;
using System.Threading.Tasks;

namespace Common
{
	public class RunningProcess
	{
		public readonly Process Process;

		public readonly Task<ProcessResult> Executing;

		public RunningProcess(Process process, Task<ProcessResult> executing)
		{
			Process = process;
			Executing = executing;
		}
	}
}
