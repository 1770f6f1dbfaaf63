using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Spooler {

  /// <summary>
  ///   Keeps the print notifications sent to it, so that a surrogate notifier can send them on.
  /// </summary>
  public class PrintNotificationCache : MarshalByRefObject, SpoolerInterface.IPrintNotifier {

    private readonly ConcurrentQueue<Func<SpoolerInterface.IPrintNotifier, Task<bool>>> notifications =
      new ConcurrentQueue<Func<SpoolerInterface.IPrintNotifier, Task<bool>>>();

    public Task<bool> Start() {
      return Task.FromResult(true);
    }

    public void Stop() {
    }

    public Task<bool> Send<T>(T printNotification) {
      this.notifications.Enqueue(notifier => notifier.Send(printNotification));
      return Task.FromResult(true);
    }

    /// <summary>
    ///   Sends the cached notifications through the surrogate notifier.
    /// </summary>
    public async Task HandOver(SpoolerInterface.IPrintNotifier surrogateNotifier) {
      while (this.notifications.TryDequeue(out var send)) {
        await send(surrogateNotifier).ConfigureAwait(false);
      }
    }

    public override object InitializeLifetimeService() {
      return null;
    }

  }

}
