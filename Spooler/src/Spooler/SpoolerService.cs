/*
 * Keeps print notifications in a PrintNotificationCache while the service runs. On Stop, a
 * surrogate notifier can take the queued notifications over; this happens before the cache itself
 * is stopped.
 */
using NLog;

using System.Threading.Tasks;

namespace Spooler {

  /// <summary>
  ///   The spooler's service: it holds the print notifications until a notifier takes them over.
  /// </summary>
  public class SpoolerService : ISpoolerService {

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    private readonly PrintNotificationCache printNotificationCache = new PrintNotificationCache();

    /// <summary>
    /// Sending through this property only adds to the queue and returns true. Nothing is delivered
    /// until Stop is given a surrogate.
    /// </summary>
    public SpoolerInterface.IPrintNotifier PrintNotificationQueue => this.printNotificationCache;

    public Task<bool> Start() {
      logger.Info("Starting spooler service.");
      return this.printNotificationCache.Start();
    }

    public async Task Stop(SpoolerInterface.IPrintNotifier surrogateNotifier = null) {
      logger.Info("Stopping spooler service.");
      // With a null surrogate, the queued notifications are not sent. HandOver awaits each send in
      // queue order and ignores its result.
      if (surrogateNotifier != null) {
        await this.printNotificationCache.HandOver(surrogateNotifier).ConfigureAwait(false);
      }

      this.printNotificationCache.Stop();
    }

  }

}
