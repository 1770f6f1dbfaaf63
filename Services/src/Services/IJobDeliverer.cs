/*
 * Contract to print a job for a request, yielding a print attempt.
 */
using Common;
using Contracts;
using System.Threading.Tasks;

namespace Services
{
    public interface IJobDeliverer
    {
        Task<PrintAttempt> Print(PrintRequest request, Job job, IJobDeliveryProgressSource jobDeliveryProgressSource);
    }
}
