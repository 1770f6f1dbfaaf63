/*
 * Lets a remote caller signal completion, exposed locally as an awaitable bool task.
 */
using System;
using System.Threading.Tasks;

namespace SpoolerInterface
{
    public class RemoteTask : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            // A null lease keeps this remoting object alive indefinitely.
            return null;
        }

        private readonly TaskCompletionSource<bool> completionSource = new TaskCompletionSource<bool>();

        public Task<bool> Task
        {
            get { return completionSource.Task; }
        }
        public void SetCompleted(bool successful = true)
        {
            // A second call throws, because the result can be set only once.
            completionSource.SetResult(successful);
        }
    }
}
