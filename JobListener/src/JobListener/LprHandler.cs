/*
 * Receives one print job over the LPR protocol from a single connection. Start launches
 * HandleCommand without waiting and returns two tasks: initialization completes with the job
 * metadata once the control file is parsed and data has been reached, and saving completes with
 * the stored byte count or null. After the receive-job command and queue name, two subcommands are
 * read, control file and data file in either order, and each is acknowledged with a 0x00 byte. The
 * data file streams into the job store through two alternating buffers; a failure sends 0x01 and
 * reports null.
 */
using Common;
using Configuration;
using Contracts;
using JobReceiver;
using JobStores;
using NLog;
using Performance;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace JobListener
{
    public class LprHandler : IHandler
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created fresh by each control-file subcommand; supplies the title and user name for
        /// jobInfo.
        /// </summary>
        private ControlFile controlFile;
        /// <summary>
        /// Read before either subcommand; it also decides the operand encoding used afterwards.
        /// </summary>
        private string queueName;
        private readonly IReceiveConfiguration receiveConfiguration;
        private readonly IJobStore jobStore;
        private readonly IPerformance performance;
        private Guid jobId;
        /// <summary>
        /// Null until the control file is parsed; FinishInitialization relies on this to know
        /// whether metadata exists yet.
        /// </summary>
        private JobInfo jobInfo;
        private NetworkStream lprStream;
        private TaskCompletionSource<JobInfo> initializing;
        private TaskCompletionSource<long?> saving;
        private DateTime receivingStarted;
        private string senderAddress;

        public LprHandler(IReceiveConfiguration receiveConfiguration, IJobStore jobStore, IPerformance performance)
        {
            this.receiveConfiguration = receiveConfiguration;
            this.jobStore = jobStore;
            this.performance = performance;
        }

        public JobProcessing Start(NetworkStream source, Guid jobId, string sourceAddress)
        {
            logger.Debug($"Using encoding [{receiveConfiguration.LprEncoding.WebName}].");
            lprStream = source;
            this.jobId = jobId;
            senderAddress = sourceAddress;
            initializing = new TaskCompletionSource<JobInfo>();
            saving = new TaskCompletionSource<long?>();
            receivingStarted = DateTime.UtcNow;
            // HandleCommand is async void, so Start returns at its first await and results arrive
            // only through the completion sources.
            HandleCommand();
            return new JobProcessing(initializing.Task, saving.Task, jobId);
        }

        private async void HandleCommand()
        {
            try
            {
                byte commandCode = await ReadByte().ConfigureAwait(false);
                // A 0x00 first byte is treated as a connection that sends no job; saving completes
                // with null.
                if (commandCode == LprSpecialChar.EndOfFile)
                {
                    logger.Info("LPR port was accessed but no job is received.");
                    saving.SetResult(null);
                }
                else if (commandCode == LprSpecialChar.ReceiveJobCommand)
                {
                    logger.Info($"Receive job command obtained, jobId=[{jobId}], senderAddress=[{senderAddress}].");
                    await GetQueueName().ConfigureAwait(false);
                    await ReadAndSaveJobFiles().ConfigureAwait(false);
                }
                else
                {
                    logger.Warn($"Unsupported command [{commandCode}].");
                    saving.SetResult(null);
                }
            }
            catch (Exception e)
            {
                // The rejection byte is sent before logging; its own failures are swallowed, so
                // saving still completes.
                await RejectLprCommunication().ConfigureAwait(false);
                logger.ErrorWithDump(e, $"Error during receiving LPR job [{jobId}]. Rejecting job.", receiveConfiguration.DumpMemoryOnCrash);
                saving.SetResult(null);
            }
            // Completes initialization with null if no metadata was ever published; otherwise this
            // does nothing.
            initializing.TrySetResult(null);
        }

        /// <summary>
        /// Throws instead of returning a sentinel, so a closed or silent peer aborts whatever
        /// command is being read.
        /// </summary>
        private async Task<byte> ReadByte()
        {
            byte[] buffer = new byte[1];
            var reading = lprStream.ReadAsync(buffer, 0, 1);
            if (!await reading.Before(receiveConfiguration.WaitForDataTimeout).ConfigureAwait(false) 
                || reading.Result == 0)
            {
                // IsCompleted separates a closed connection, where the read finished with 0 bytes,
                // from a timeout.
                throw new LprException(reading.IsCompleted ? "LPR connection was closed, discarding job."
                    : $"Could not read from LPR connection for {receiveConfiguration.WaitForDataTimeout} ms, discarding job.");
            }
            return buffer[0];
        }

        /// <summary>
        /// Operands are read before the OK is sent, and only the first is kept; for example, code
        /// 0x02 followed by "lp" and LF gives queue "lp".
        /// </summary>
        private async Task GetQueueName()
        {
            LprCommand command = new LprCommand { Code = LprSpecialChar.ReceiveJobCommand };  
            await ReadCommandOperands(command).ConfigureAwait(false);
            await SendOkToContinue().ConfigureAwait(false);
            queueName = command.Operands[0];
            logger.Trace("QueueName parsed [" + queueName + "]");
        }


        /// <summary>
        /// Reads up to and including LF; each space, tab or LF closes an operand, so two separators
        /// in a row yield an empty operand. Example: "123 dfA001" plus LF gives ["123", "dfA001"].
        /// </summary>
        private async Task ReadCommandOperands(LprCommand command)
        {
            var bytes = new List<byte>();
            byte readByte = 0;
            while (readByte != LprSpecialChar.LF)
            {
                readByte = await ReadByte().ConfigureAwait(false);
                if (readByte == LprSpecialChar.Space || readByte == LprSpecialChar.Tab || LprSpecialChar.LF == readByte)
                {
                    command.Operands.Add(GetOperand(command, bytes));
                    bytes.Clear();
                }
                else
                {
                    bytes.Add(readByte);
                }
            }
            if (command.Operands.Count == 0)
            {
                throw new LprException($"Failed to parse command [{command}].");
            }
        }

        /// <summary>
        /// Each operand is decoded, then trimmed of surrounding whitespace.
        /// </summary>
        private string GetOperand(LprCommand command, List<byte> bytes) => GetOperandEncoding(command).GetString(bytes.ToArray()).Trim();

        private Encoding GetOperandEncoding(LprCommand command)
        {
            // T, P and N carry title, user and job name; for queues that JobInfo.Is3DQueue
            // accepts, these are decoded as UTF-8 regardless of LprEncoding.
            if (JobInfo.Is3DQueue(queueName) && (command.Code == 'T' || command.Code == 'P' || command.Code == 'N'))
            {
                return Encoding.UTF8;
            }

            return receiveConfiguration.LprEncoding;
        }

        /// <summary>
        /// Sends 0x01, the negative acknowledgement; exceptions are logged, not thrown, because
        /// this already runs inside failure handling.
        /// </summary>
        private async Task RejectLprCommunication()
        {
            byte[] ack = { LprSpecialChar.BadAcknowledge };
            try
            {
                await lprStream.WriteAsync(ack, 0, 1).ConfigureAwait(false);
                await lprStream.FlushAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                logger.Warn(e, "Failed to reject LPR communication.");
            }
        }

        private async Task ReadAndSaveJobFiles()
        {
            logger.Info($"Processing receive job command, jobId=[{jobId}], senderAddress=[{senderAddress}].");
            long realJobLength = 0;
            // Two subcommands are read; an unrecognized code is still acknowledged and uses up one
            // iteration.
            for (int i = 1; i <= 2; i++)
            {
                // The OK is sent before the file body is read, and each file handler sends a
                // second OK after its body.
                LprCommand command = new LprCommand { Code = await ReadByte().ConfigureAwait(false) };
                await ReadCommandOperands(command).ConfigureAwait(false);
                await SendOkToContinue().ConfigureAwait(false);
                switch (command.Code)
                {
                    case LprSpecialChar.ReceiveControlFileCommand:
                        // realJobLength is still 0 here if the control file comes first, which
                        // leaves initialization to the data file.
                        await ReadControlFile(realJobLength).ConfigureAwait(false);
                        break;
                    case LprSpecialChar.ReceiveDataFileCommand:
                        realJobLength = await SaveDataFile(command).ConfigureAwait(false);
                        break;
                }
            }

            // jobInfo exists only if a control file was received; the declared size stored earlier
            // is replaced by the number of bytes actually saved.
            jobInfo.Size = realJobLength;
            await jobStore.Save(jobInfo.Id, jobInfo).ConfigureAwait(false);
            saving.SetResult(realJobLength);
        }

        private async Task SendOkToContinue()
        {
            byte[] ack = { LprSpecialChar.OkAcknowledge };
            await lprStream.WriteAsync(ack, 0, 1).ConfigureAwait(false);
            await lprStream.FlushAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// The control file is read up to its 0x00 terminator rather than by its declared length;
        /// each non-empty line is one command whose first byte is its code.
        /// </summary>
        private async Task ReadControlFile(long jobSize)
        {
            logger.Debug($"Parsing control file, jobId=[{jobId}], senderAddress=[{senderAddress}].");
            controlFile = new ControlFile();
            byte readByte;
            while ((readByte = await ReadByte().ConfigureAwait(false)) != LprSpecialChar.EmptyFileMarker)
            {
                if (readByte != LprSpecialChar.LF)
                {
                    LprCommand command = new LprCommand { Code = readByte };
                    await ReadCommandOperands(command).ConfigureAwait(false);
                    controlFile.SetAttributeFromCommand(command);
                }
            }
            await SendOkToContinue().ConfigureAwait(false);
            jobInfo = new JobInfo(jobId, controlFile.JobTitle, jobSize, queueName, controlFile.Username, receiveConfiguration.SpoolerId, receivingStarted, senderAddress);
            // On a server, a user name that appears case-insensitively as a substring of the
            // UserNamesToBeReplaced setting triggers jobInfo.ExtractUserFromTitle; for example,
            // "ROOT" matches a setting of "root;guest".
            if (receiveConfiguration.IsServer && !String.IsNullOrEmpty(controlFile.Username) && receiveConfiguration.UserNamesToBeReplaced.ToLowerInvariant().Contains(controlFile.Username.ToLowerInvariant()))
            {
                jobInfo.ExtractUserFromTitle(receiveConfiguration);
            }

            jobInfo.NormalizeTitle(receiveConfiguration);
            logger.Debug(() => performance.PerformanceInfo($"Control file parsed successfully and transformed into JobInfo: jobId=[{jobInfo.Id}], jobTitle=[{jobInfo.Title}], queueName=[{jobInfo.QueueName}], Username=[{jobInfo.ReceivedUserName}], SafeQUsername=[{jobInfo.SafeQUserName}]."));
            // A positive jobSize means the data file was already saved, so metadata can be
            // published now; otherwise FinishInitialization publishes it when data starts.
            if (jobSize > 0 && !initializing.Task.IsCompleted)
            {
                initializing.SetResult(jobInfo);
            }
        }

        private async Task<long> SaveDataFile(LprCommand command)
        {
            logger.Debug($"Processing data file, jobId=[{jobId}], senderAddress=[{senderAddress}].");
            long fileSize = GetFileSize(command);

            // The body is saved before the second OK is sent.
            long realJobSize = await SaveJobData(jobId, fileSize, lprStream).ConfigureAwait(false);
            await SendOkToContinue().ConfigureAwait(false);
            return realJobSize;
        }

        private static long GetFileSize(LprCommand command)
        {
            // The first operand is the byte count; a non-numeric value rejects the job.
            if (!long.TryParse(command.Operands[0], out long fileSize))
            {
                throw new LprException($"File size is incorrect [{command}].");
            }

            // The special size is mapped to 0, which switches end detection to the trailing 0x00
            // marker.
            if (fileSize == LprConstants.WindowsMagicJobSizeConstant)
            {
                logger.Debug($"Size of data file size is [{fileSize}] (Windows LPR issue). Setting data file size to 0.");
                fileSize = 0;
            }
            return fileSize;
        }

        public async Task<long> SaveJobData(Guid jobId, long fileSize, NetworkStream lprStream)
        {
            logger.Debug($"Saving data file [{jobId}], bytesToSave=[{fileSize}].");
            // A completed placeholder lets the first iteration wait on a write that does not exist
            // yet.
            Task writing = Task.FromResult(true);
            int activeBuffer = 0;
            int bufferSize = receiveConfiguration.BufferSize;
            // Double buffering: a read fills one buffer while the previous chunk is written from
            // the other, and WhenAll waits for both before the swap, so a buffer is never refilled
            // while its write is pending.
            var buffers = new[] { new byte[bufferSize], new byte[bufferSize] };
            long totalBytes = 0;
            bool endOfDataFileIndicator = false;

            using (var storageStream = jobStore.Create(jobId))
            {
                // When the control file came first, metadata is published as soon as storage
                // exists.
                FinishInitialization(fileSize);
                while (!endOfDataFileIndicator)
                {

                    Task<int> reading = lprStream.ReadAsync(buffers[activeBuffer], 0, bufferSize);
                    if (!await Task.WhenAll(reading, writing).Before(receiveConfiguration.WaitForDataTimeout).ConfigureAwait(false))
                    {
                        throw new LprException($"Could not read from LPR connection for {receiveConfiguration.WaitForDataTimeout} ms, discarding job.");
                    }

                    int readBytes = reading.Result;
                    // The peer closed the connection, and whatever was read so far is kept.
                    if (readBytes == 0)
                    {
                        break;
                    }

                    // Only the last byte of the chunk is tested, so the marker is recognized only
                    // when it ends a chunk; when it does, it is left out of the write.
                    endOfDataFileIndicator = await IsEndOfDataFile(lprStream, fileSize, buffers[activeBuffer][readBytes - 1], totalBytes + readBytes).ConfigureAwait(false);
                    if (endOfDataFileIndicator)
                    {
                        readBytes--;
                    }
                    // A flush follows each write; a faulted write is passed through unflushed, so
                    // its exception surfaces at the next wait.
                    writing = storageStream.WriteAsync(buffers[activeBuffer], 0, readBytes).ContinueWith(t => t.IsFaulted ? t : storageStream.FlushAsync()).Unwrap();
                    totalBytes += readBytes;
                    // Toggles between buffers 0 and 1.
                    activeBuffer ^= 1;
                }

                // The last write must finish before the using block disposes the storage stream.
                await writing.ConfigureAwait(false);
            }
            logger.Debug($"Saving data file to job store finished successfully, jobId=[{jobId}], jobStatus=[saved], bytesSaved=[{totalBytes}].");
            return totalBytes;
        }

        private async Task<bool> IsEndOfDataFile(NetworkStream lprStream, long fileSize, byte lastReadByte, long totalReadBytes)
        {
            // With a declared size, the byte after it is the LPR terminator. Example: with
            // fileSize 1000, a first read of 1001 bytes gives 1001 > 1000, so 1000 bytes are
            // stored.
            if (fileSize > 0)
            {
                bool endOfDataIndicator = totalReadBytes > fileSize;
                if (endOfDataIndicator)
                {
                    logger.Debug($"End of data file detected. Read bytes [{totalReadBytes}] is greater then LPR data file size [{fileSize}].");
                }
                return endOfDataIndicator;
            }

            // Without a size, a 0x00 at the end of a chunk counts only if nothing more is waiting,
            // and IsReallyEndOfDataFile then confirms it.
            bool result = lastReadByte == LprSpecialChar.EmptyFileMarker && !lprStream.DataAvailable;
            if (result)
            {
                result = await IsReallyEndOfDataFile(lprStream).ConfigureAwait(false);
            }
            return result;
        }

        /// <summary>
        /// Waits five seconds and checks once more; if new data has arrived, the 0x00 was payload
        /// and reading resumes.
        /// </summary>
        private async Task<bool> IsReallyEndOfDataFile(NetworkStream lprStream)
        {
            await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false); // we will try one more time to see if the data file was really finished (Windows generates 0 byte()
            if (!lprStream.DataAvailable)
            {
                logger.Debug("End of data file detected. Double check is ON and no other input data are available.");
                return true;
            }
            logger.Debug("Returning to reading LPR stream after waiting.");
            return false;
        }

        /// <summary>
        /// Does nothing while no control file has been parsed or once initialization is done;
        /// otherwise it sets the declared size, which ReadAndSaveJobFiles later replaces with the
        /// real one.
        /// </summary>
        private void FinishInitialization(long jobSizeFromLpr)
        {
            if (jobInfo == null || initializing.Task.IsCompleted)
            {
                return;
            }

            jobInfo.Size = jobSizeFromLpr;
            initializing.SetResult(jobInfo);
        }
    }
}
