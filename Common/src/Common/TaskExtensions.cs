/*
 * Tells whether a task finished before another task, or before a time in milliseconds ran out.
 * The task that lost the race is left running.
 */
using System.Threading.Tasks;

namespace Common
{
	public static class TaskExtensions
	{
		public static async Task<bool> Before(this Task task, Task other)
		{
			Task winner = await Task.WhenAny(task, other).ConfigureAwait(false);
			return winner == task;
		}

		public static Task<bool> Before(this Task task, int milliseconds)
		{
			return task.Before(Task.Delay(milliseconds));
		}
	}
}
