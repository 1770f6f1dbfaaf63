/*
 * Rewrites the leading header lines of a print job that arrives in chunks. Initialize gets groups
 * of modifications from the factory and collects their stop prefixes. Each Modify call puts the
 * bytes held back from the previous call in front of the new chunk and walks its complete
 * newline-terminated lines. A line either gets the pending inserts of a group whose insertion
 * prefix it starts with, or gets a regex replacement. Applied modifications and emptied groups are
 * dropped. Once no groups remain, or a line starting with a stop prefix has been seen, the
 * following bytes pass through unchanged, and GetRestOfBuffer returns any held tail at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using NLog;

namespace JobModifier
{
    public class HeaderModifier : IHeaderModifier
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private const RegexOptions regexOptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        /// <summary>
        /// Kept for its printer's JobEncoding, which encodes every inserted or replaced line.
        /// </summary>
        private Contracts.PrintRequest request;
        private readonly IHeaderModificationFactory headerModificationFactory;

        private List<IHeaderModificationGroup> headerModificationGroups;
        private List<string> stoppingPrefixes;
        /// <summary>
        /// Holds the unprocessed tail between calls: an incomplete line, or the bytes after a stop
        /// line.
        /// </summary>
        private byte[] previousBuffer = new byte[0];
        /// <summary>
        /// This is set while a stop line is handled, and the remaining groups are discarded at the
        /// start of the next Modify call.
        /// </summary>
        private bool stopModifications;

        private string RestOfModifications =>
            string.Join(",", headerModificationGroups.Select(m => m.GetType().Name));

        /// <summary>
        /// This stays true while any group is pending, and it is false from the start if the
        /// factory returns an empty list.
        /// </summary>
        public bool ModificationNeeded => headerModificationGroups.Any();

        public HeaderModifier(IHeaderModificationFactory headerModificationFactory)
        {
            this.headerModificationFactory = headerModificationFactory;
        }

        public void Initialize(Contracts.PrintRequest request)
        {
            this.request = request;
            this.headerModificationGroups = headerModificationFactory.Create(request);

            this.stoppingPrefixes = headerModificationGroups
                .Where(g => !string.IsNullOrEmpty(g.StopDoingModificationsAfterThis))
                .Select(p => p.StopDoingModificationsAfterThis).ToList();
        }

        public byte[] Modify(byte[] inputBuffer)
        {
            // On the call after a stop line, the pending groups are logged and cleared, so the
            // loop does not run and GetFinalBuffer passes the whole merged buffer through.
            if (stopModifications)
            {
                logger.Debug("Reached stop modification prefix. Skipped modifications: " + RestOfModifications + ".");
                headerModificationGroups.Clear();
            }

            var buffer = MergeWithPreviousBuffer(inputBuffer);

            var position = 0;
            var outputBuffers = new List<byte[]>();

            while (position < buffer.Length && headerModificationGroups.Any() && !stopModifications)
            {
                // Only complete lines are handled. For example, with the buffer "A\nB", "A\n" is
                // processed, the position becomes 2, and "B" is carried over to the next call.
                var endOfLinePosition = Array.IndexOf(buffer, (byte)'\n', position);
                if (endOfLinePosition == -1)
                    break;

                ModifyLine(buffer, position, endOfLinePosition, outputBuffers);

                position = endOfLinePosition + 1;
            }

            return GetFinalBuffer(outputBuffers, buffer, position);
        }

        private byte[] MergeWithPreviousBuffer(byte[] inputBuffer)
        {
            if (previousBuffer.Length == 0)
                return inputBuffer;

            var modifiableBuffer = new byte[previousBuffer.Length + inputBuffer.Length];
            Buffer.BlockCopy(previousBuffer, 0, modifiableBuffer, 0, previousBuffer.Length);
            Buffer.BlockCopy(inputBuffer, 0, modifiableBuffer, previousBuffer.Length, inputBuffer.Length);
            return modifiableBuffer;
        }

        private void ModifyLine(byte[] buffer, int position, int endOfLinePosition, List<byte[]> outputBuffers)
        {
            // The length includes the '\n', so the decoded line keeps its line ending and a
            // replaced line is written back with it.
            var byteLength = endOfLinePosition - position + 1;
            var line = Encoding.UTF8.GetString(buffer, position, byteLength);

            // The stop check runs before the modifications, so the stop line itself can still be
            // modified.
            if (stoppingPrefixes.Any(prefix => line.StartsWith(prefix)))
            {
                stopModifications = true;
            }

            // ToArray snapshots the matches because the loop below removes groups from the list it
            // was filtered from.
            var modificationGroups = headerModificationGroups.Where(g => line.StartsWith(g.InsertionLinePrefix)).ToArray();
            foreach (var headerModificationGroup in modificationGroups)
            {
                // The pending add-if-missing substitutions are emitted before the insertion line.
                // The whole group is then removed, so its pattern modifications no longer apply to
                // this line or any later one.
                var missingModifications = string.Concat(headerModificationGroup.Modifications
                    .Where(m => m.AddWhenNotFoundBeforeInsertionLine)
                    .Select(m => m.Substitution));

                var missingModificationsBytes = request.Printer.JobEncoding.GetBytes(missingModifications);
                outputBuffers.Add(missingModificationsBytes);

                this.headerModificationGroups.Remove(headerModificationGroup);
            }

            // FirstOrDefault stops at the first group that rewrote the line, so each line gets at
            // most one replacement. TryModifyLine removes a group only just before it returns
            // true, which ends the enumeration. If no group matches, the original bytes are copied
            // unchanged.
            if (headerModificationGroups.FirstOrDefault(g => TryModifyLine(line, g, outputBuffers)) == null)
            {
                outputBuffers.Add(buffer.SubArray(position, byteLength));
            }
        }

        private bool TryModifyLine(string line, IHeaderModificationGroup headerModificationGroup, List<byte[]> outputBuffers)
        {
            // The first modification whose non-empty pattern matches is chosen, with
            // case-insensitive, culture-invariant matching.
            var modification = headerModificationGroup.Modifications.FirstOrDefault(m =>
                !string.IsNullOrEmpty(m.Pattern) && Regex.IsMatch(line, m.Pattern, regexOptions));

            if (modification == null)
                return false;

            // Regex.Replace replaces every match in the line, not just the first.
            var outputLine = Regex.Replace(line, modification.Pattern, modification.ReplaceableSubstitution, regexOptions);

            var outputBytes = request.Printer.JobEncoding.GetBytes(outputLine);
            outputBuffers.Add(outputBytes);

            // Each modification applies only once, and a group that has run out of modifications
            // is dropped.
            headerModificationGroup.Modifications.Remove(modification);

            if (!headerModificationGroup.Modifications.Any())
            {
                headerModificationGroups.Remove(headerModificationGroup);
            }

            return true;
        }

        private byte[] GetFinalBuffer(List<byte[]> outputBuffers, byte[] buffer, int position)
        {
            var length = buffer.Length - position;
            // With all groups done, the tail is emitted now and the carry-over is cleared. While
            // groups remain, even after a stop line, the tail is held for the next call.
            if (!headerModificationGroups.Any() && length > 0)
            {
                outputBuffers.Add(buffer.SubArray(position, length));
                previousBuffer = new byte[0];
            }
            else
            {
                previousBuffer = length > 0 ? buffer.SubArray(position, length) : new byte[0];
            }

            // The output pieces are concatenated in order into one array sized to their total
            // length.
            var modifiedBuffer = new byte[outputBuffers.Sum(outputBuffer => outputBuffer.Length)];

            var modifiedPosition = 0;
            foreach (var outputBuffer in outputBuffers)
            {
                Buffer.BlockCopy(outputBuffer, 0, modifiedBuffer, modifiedPosition, outputBuffer.Length);
                modifiedPosition += outputBuffer.Length;
            }

            return modifiedBuffer;
        }

        public byte[] GetRestOfBuffer()
        {
            if (!ModificationNeeded)
                return new byte[0];

            // The held tail is still returned, so unmodified bytes are not lost when some
            // modifications never applied.
            logger.Warn("Some modifications could not be applied: " + RestOfModifications + ". It could cause problem when printing the job.");

            return previousBuffer;
        }
    }
}
