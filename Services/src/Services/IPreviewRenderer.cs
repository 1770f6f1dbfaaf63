/*
 * Contract returning a job's preview by id, given a cancellation task.
 */
using Contracts;
using System;
using System.Threading.Tasks;

namespace Services
{
    public interface IPreviewRenderer
    {
        Task<JobPreview> GetPreviewInBase64(Guid jobId, Task cancellation);
    }
}
