using System;

namespace Contracts
{
    /// <summary>
    ///     What is known of a received job: who sent it, to which queue, its title and size.
    /// </summary>
    public class JobInfo
    {
        private const string queue3D = "3d";

        public Guid Id { get; set; }

        public string Title { get; set; }

        public long Size { get; set; }

        public string QueueName { get; set; }

        /// <summary>
        ///     The user name the job was sent with.
        /// </summary>
        public string ReceivedUserName { get; set; }

        /// <summary>
        ///     The user the job belongs to: the received user name, or the one taken from the job title.
        /// </summary>
        public string SafeQUserName { get; set; }

        public Guid SpoolerId { get; set; }

        public DateTime ReceivingStarted { get; set; }

        public string SenderAddress { get; set; }

        public JobInfo()
        {
        }

        public JobInfo(Guid id, string title, long size, string queue, string user, Guid spoolerId, DateTime receivingStarted, string sender)
        {
            Id = id;
            Title = title;
            Size = size;
            QueueName = queue;
            ReceivedUserName = user;
            SafeQUserName = user;
            SpoolerId = spoolerId;
            ReceivingStarted = receivingStarted;
            SenderAddress = sender;
        }

        /// <summary>
        ///     Jobs for 3D printing are sent to the queue named "3d".
        /// </summary>
        public static bool Is3DQueue(string queueName)
        {
            return string.Equals(queueName, queue3D, StringComparison.OrdinalIgnoreCase);
        }
    }
}
