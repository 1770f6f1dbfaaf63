/*
 * Immutable outcome of running an external program: a success flag, captured standard and error
 * output, and an optional exception. Output defaults to empty text.
 */
using System;

namespace Common
{
	public class ProcessResult
	{
		public readonly bool IsSuccess;

		public readonly string StandardOutput;

		public readonly string ErrorOutput;

		public readonly Exception Exception;

		public ProcessResult(bool isSuccess, string standardOutput = "", string errorOutput = "", Exception exception = null)
		{
			IsSuccess = isSuccess;
			StandardOutput = standardOutput;
			ErrorOutput = errorOutput;
			Exception = exception;
		}
	}
}
