/*
 * Byte and string helpers for message frames: UTF-8 conversion, shortened frame text for logs,
 * popping and pairing frames, and bools encoded as the UTF-8 text true or false. Byte arrays can
 * also be compared and joined. A Task<bool> can be raced against a timeout or another task, and a
 * timer can be disposed while waiting for its running callbacks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Threading;

namespace Evnefen
{
    internal static class Extensions
    {
        /// <summary>
        /// Frames longer than this many bytes are cut for display.
        /// </summary>
        private const int frameMaxLength = 500;

        private const string lineFeedRegex = "[\n\v\f\r\u2028\u2029\u0085]";

        // trueBytes should not be visible outside of this class
        private static readonly byte[] trueBytes = "true".Bytes();
        // falseBytes should not be visible outside of this class
        private static readonly byte[] falseBytes = "false".Bytes();

        public static byte[] Bytes(this string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        public static string String(this byte[] bytes)
        {
            return Encoding.UTF8.GetString(bytes);
        }

        public static string FrameString(this byte[] frame)
        {
        
            // Short frames keep their line breaks; only cut ones lose them before "..." is added,
            // so a 600-byte frame shows its first 500 bytes.
            if (frame.Length <= frameMaxLength)
            {
                return frame.String();
            }

            byte[] start = new byte[frameMaxLength];
            Array.ConstrainedCopy(frame, 0, start, 0, frameMaxLength);
            return Regex.Replace(start.String(), lineFeedRegex, "") + "...";
        }

        public static string FrameString(this IEnumerable<byte[]> frames)
        {
            StringBuilder builder = new StringBuilder();
            foreach (var frame in frames)
            {
                // Each frame is wrapped in brackets, giving for example [a][b].
                builder.Append($"[{frame.FrameString()}]");
            }

            return builder.ToString();
        }

        public static T Pop<T>(this List<T> frames)
        {
            // Takes from the front; on an empty list the indexer throws
            // ArgumentOutOfRangeException.
            T frame = frames[0];
            frames.RemoveAt(0);
            return frame;
        }

        public static Dictionary<string, byte[]> KeyValuePairs(this List<byte[]> frames)
        {
            Dictionary<string, byte[]> context = new Dictionary<string, byte[]>();
            // Frames pair as key then value, and an odd last frame is ignored, so five frames
            // yield two entries; a repeated key makes Add throw.
            for (int count = 0; count + 1 < frames.Count; count += 2)
            {
                context.Add(frames[count].String(), frames[count + 1]);
            }

            return context;
        }

        public static byte[] Bytes(this bool value)
        {
            // TrueBytes and FalseBytes are cached
            return value ? trueBytes : falseBytes;
        }

        public static bool Bool(this byte[] value)
        {
            // Matching is exact and case-sensitive, so "True" or " true" throws.
            if (value.IsEqual(trueBytes))
            {
                return true;
            }
            if (value.IsEqual(falseBytes))
            {
                return false;
            }

            throw new ArgumentException("Value is not bool: " + value.FrameString());
        }

        public static bool IsEqual(this byte[] array, byte[] other)
        {
            // Lengths are checked first, then bytes one by one; a null argument throws.
            if (array.Length != other.Length)
            {
                return false;
            }

            for (int i = 0; i < array.Length; i++)
            {
                if (array[i] != other[i])
                {
                    return false;
                }
            }

            return true;
        }

        public static byte[] Append(this byte[] array, byte[] other)
        {
            byte[] combined = new byte[array.Length + other.Length];
            array.CopyTo(combined, 0);
            other.CopyTo(combined, array.Length);
            return combined;
        }

        public static Task<bool> Before(this Task<bool> task, TimeSpan timeout, bool checkResult = true)
        {
            return task.Before(Task.Delay(timeout), checkResult);
        }

        public static async Task<bool> Before(this Task<bool> task, Task other, bool checkResult = true)
        {
            // If other wins, the result is false even when task succeeds later. If task wins and
            // checkResult holds, Result is read, so a faulted task throws here.
            Task winner = await Task.WhenAny(task, other).ConfigureAwait(false);
            return winner == task && (!checkResult || task.Result);
        }

        /// <summary>
        /// Timer.Dispose(WaitHandle) signals once running callbacks finish; timeout is in
        /// milliseconds and -1 waits forever.
        /// </summary>
        public static void DisposeWait(this Timer timer, int timeout)
        {
            if (timer == null)
            {
                return;
            }

            ManualResetEvent waitHandle = new ManualResetEvent(false);
            timer.Dispose(waitHandle);
            // A callback still running signals the handle later, so it is disposed only once signalled.
            if (waitHandle.WaitOne(timeout))
            {
                waitHandle.Dispose();
            }
        }
    }
}
