/*
 * Runs an external program hidden, with its working directory set to the program's folder, and
 * captures its output. Run builds the Process and hands it to RunProcess. That method subscribes
 * to the output, error and exit events, starts the process, optionally streams input to it, and
 * completes when the Exited event sets the result. Input is redirected only when a feed function
 * is given.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

using NLog;

namespace Common
{
	public static class ExternalProcess
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		public static RunningProcess Run(string processPath, string arguments = "", Func<BinaryWriter, Task> feedProcessInput = null)
		{
			string fullProcessName = processPath + " " + arguments;
			logger.Trace("Starting process [" + fullProcessName + "].");
			ProcessStartInfo processInfo = GetProcessInfo(processPath, arguments, feedProcessInput != null);

			Process process = new Process
			{
				StartInfo = processInfo,
				EnableRaisingEvents = true
			};

			// RunProcess is not awaited here, but it runs synchronously up to its first await, so
			// the process has already been started when Run returns.
			return new RunningProcess(process, RunProcess(feedProcessInput, process, fullProcessName));
		}

		private static async Task<ProcessResult> RunProcess(Func<BinaryWriter, Task> feedProcessInput, Process process, string fullProcessName)
		{
			string standardOutput = "";
			string errorOutput = "";

			TaskCompletionSource<ProcessResult> processExecution = new TaskCompletionSource<ProcessResult>();

			// Lines are appended with no separator, so "a" and "b" become "ab"; the final null
			// Data at end of stream adds nothing.
			process.OutputDataReceived += (sender, args) =>
				standardOutput += args.Data;

			process.ErrorDataReceived += (sender, args) =>
				errorOutput += args.Data;

			// Exit code 0 counts as success. The handlers are attached before Start so no event is
			// missed, and Exited fires only because EnableRaisingEvents was set. Exited can fire
			// before the last output has been read: WaitForExit waits for the end of both streams.
			process.Exited += (sender, args) =>
			{
				process.WaitForExit();
				processExecution.TrySetResult(new ProcessResult(process.ExitCode == 0, standardOutput, errorOutput));
			};

			if (!process.Start())
			{
				logger.Error("Failed to run process [" + fullProcessName + "].");
				return new ProcessResult(false);
			}

			process.BeginOutputReadLine();
			process.BeginErrorReadLine();

			if (feedProcessInput != null)
			{
				// Disposing the BinaryWriter closes the process's standard input, so the program
				// sees end of input once the feed finishes.
				using (BinaryWriter processInput = new BinaryWriter(process.StandardInput.BaseStream))
				{
					await feedProcessInput(processInput).Before(processExecution.Task).ConfigureAwait(false);
				}
			}

			return await processExecution.Task.ConfigureAwait(false);
		}

		private static ProcessStartInfo GetProcessInfo(string processPath, string arguments, bool redirectStandardInput)
		{
			return new ProcessStartInfo(processPath)
			{
				UseShellExecute = false,
				WorkingDirectory = Path.GetDirectoryName(processPath),
				CreateNoWindow = true,
				WindowStyle = ProcessWindowStyle.Hidden,
				ErrorDialog = false,
				RedirectStandardInput = redirectStandardInput,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				Arguments = arguments,
			};
		}
	}
}
