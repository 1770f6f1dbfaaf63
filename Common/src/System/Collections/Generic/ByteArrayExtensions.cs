/*
 * Byte-level helpers for job data: finding the earliest position at which any of several byte
 * patterns occurs, and copying a slice out of a buffer.
 */
using System.Linq;

namespace System.Collections.Generic
{
	public static class ByteArrayExtensions
	{
		/// <summary>
		/// Finds first occurrence of a pattern.
		/// </summary>
		/// <returns>The position of first byte of pattern in buffer or -1 if no pattern was found.</returns>
		/// <param name="buffer">Array where pattern will be searched.</param>
		/// <param name="patterns">Sequences of bytes to search for.</param>
		public static int LocateFirst(this byte[] buffer, params byte[][] patterns)
		{
			return LocateFirstFrom(buffer, 0, patterns);
		}

		/// <summary>
		/// Finds first occurrence of a pattern starting from a specified index.
		/// </summary>
		/// <returns>The position of first byte of pattern in buffer or -1 if no pattern was found.</returns>
		/// <param name="buffer">Array where pattern will be searched.</param>
		/// <param name="indexFrom">Index to start the search.</param>
		/// <param name="patterns">Sequences of bytes to search for.</param>
		public static int LocateFirstFrom(this byte[] buffer, int indexFrom, params byte[][] patterns)
		{
			// An empty pattern list makes Min throw InvalidOperationException. A zero-length
			// pattern matches at once, so the search returns indexFrom.
			int minPatternLength = patterns.Min(pattern => pattern.Length);
			// Scanning stops where even the shortest pattern no longer fits. For example, with a
			// 10-byte buffer and patterns of 3 and 5 bytes, the last start checked is 7.
			int lastIndexToCheck = buffer.Length - minPatternLength;

			for (int i = indexFrom; i <= lastIndexToCheck; ++i)
			{
				foreach (byte[] pattern in patterns)
				{
					// Near the end, longer patterns are skipped while shorter ones are still
					// tried; at i = 6 in that example only the 3-byte pattern is compared.
					if (i + pattern.Length > buffer.Length)
					{
						continue;
					}

					int matched = 0;
					for (; matched < pattern.Length; ++matched)
					{
						if (buffer[i + matched] != pattern[matched])
						{
							break;
						}
					}

					// The earliest position wins; at one position, patterns are tried in argument
					// order.
					if (matched == pattern.Length)
					{
						return i;
					}
				}
			}

			return -1;
		}

		/// <summary>
		/// Copies a subarray of specified length starting at position.
		/// </summary>
		/// <returns>Copied subarray.</returns>
		/// <param name="buffer">Array to copy from.</param>
		/// <param name="fromPosition">Position to start the copy.</param>
		/// <param name="length">Length of the copy.</param>
		public static byte[] SubArray(this byte[] buffer, int fromPosition, int length)
		{
			if (length - fromPosition == buffer.Length)
			{
				return buffer;
			}

			byte[] subArray = new byte[length];
			// BlockCopy throws ArgumentException when fromPosition plus length runs past the end
			// of the buffer.
			Buffer.BlockCopy(buffer, fromPosition, subArray, 0, length);
			return subArray;
		}
	}
}
