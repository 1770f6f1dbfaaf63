/*
 * Copies a given number of bytes from one stream to another in chunks of the buffer size. Each read
 * must deliver within the timeout; the copy ends early at the end of the source stream and returns
 * the number of bytes copied.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Common
{
	public static class StreamExtensions
	{
		public static async Task<long> Copy(this Stream source, Stream destination, int bufferSize, int count, TimeSpan timeout)
		{
			byte[] buffer = new byte[bufferSize];
			long copied = 0;
			while (copied < count)
			{
				Task<int> reading = source.ReadAsync(buffer, 0, (int)Math.Min(bufferSize, count - copied));
				if (!await reading.Before(Task.Delay(timeout)).ConfigureAwait(false))
				{
					throw new TimeoutException($"Could not read from stream for {timeout.TotalMilliseconds} ms.");
				}

				int read = reading.Result;
				if (read == 0)
				{
					break;
				}

				await destination.WriteAsync(buffer, 0, read).ConfigureAwait(false);
				copied += read;
			}

			return copied;
		}
	}
}
