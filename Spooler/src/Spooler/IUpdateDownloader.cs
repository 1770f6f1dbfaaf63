/*
 * Starts background update checks with a version, service path and completion callback.
 */
using System;
using SpoolerInterface;

namespace Spooler
{
   public interface IUpdateDownloader: IDisposable
   {
      void Initialize(string version, string spoolerServicePath, Action<RemoteTask> triggerUpdate);
   }
}
