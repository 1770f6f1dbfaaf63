using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.Windsor;

using Configuration;
using Logging;

using NLog;

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace Spooler {
  public class Spooler : MarshalByRefObject, SpoolerInterface.ISpooler, IContainerAccessor {

    #region Static fields

    /// <summary>
    ///   The logger.
    /// </summary>
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    #endregion Static fields

    #region Fields

    /// <summary>
    ///   The activity scope container has to live till the application exits.
    /// </summary>
    private ActivityScope activityScope;

    /// <summary>
    ///   The configuration.
    /// </summary>
    private static IConfiguration configuration;

    /// <summary>
    ///   The configuration provider.
    /// </summary>
    private IConfigurationProvider configurationProvider;

    /// <summary>
    ///   The job receiver.
    /// </summary>
    private JobReceiver.IJobReceiver jobReceiver;

    /// <summary>
    ///   The service.
    /// </summary>
    private ISpoolerService service;

    /// <summary>
    ///   The version.
    /// </summary>
    private readonly string version;

    #endregion Fields

    #region Constructors and Destructors

    /// <summary>
    ///   Initializes a new instance of the <see cref="Spooler" /> class.
    /// </summary>
    public Spooler() {
      AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

      ActivityLogging.SetupActivityIdLayout();
      this.activityScope = new ActivityScope();
      this.version = AppDomain.CurrentDomain.FriendlyName;
      BootstrapContainer();
      LogEnvironmentDetails();
      EventLogLogging.SetupEventLogLogging(configuration.Brand.ToFriendlyName() + " FlexiSpooler");
    }

    #endregion Constructors and Destructors

    #region Public Properties

    /// <summary>
    /// Gets the container.
    /// </summary>
    /// <value>
    /// The container.
    /// </value>
    public IWindsorContainer Container { get; private set; }

    /// <summary>
    /// Gets the domain.
    /// </summary>
    /// <value>
    /// The domain.
    /// </value>
    public AppDomain Domain => AppDomain.CurrentDomain;

    /// <summary>
    /// Gets the (temporary) proxy accessible print notifier.
    /// </summary>
    /// <value>
    /// The print notifier.
    /// </value>
    public SpoolerInterface.IPrintNotifier PrintNotificationQueue => this.service.PrintNotificationQueue;

    #endregion Public Properties

    #region Public Methods and Operators

    /// <summary>
    ///   Initializes this instance.
    /// </summary>
    /// <returns>
    ///   <c>true</c> if initialization is successful.
    /// </returns>
    public bool Initialize() {
      var initialized = this.service.Start().Result;
      if (initialized) {
        logger.Info($"[{this.version}] Initialization successful.");
      } else {
        logger.Error($"[{this.version}] Could not initialize.");
      }

      return initialized;
    }

    /// <summary>
    ///   Starts this instance.
    /// </summary>
    /// <param name="uiPath">Path to the new UI. If null, the project has been already configured and started.</param>
    /// <returns>
    ///   <c>true</c> if all went well; <c>false</c> otherwise.
    /// </returns>
    public bool Start(string uiPath, Dictionary<string, string> userNameCache = null) {
      logger.Info($"[{this.version}] Starting listening for jobs.");
      var startOk = this.jobReceiver.Start(uiPath, userNameCache);
      if (startOk) {
        logger.Info($"[{this.version}] Started listening for jobs.");
      } else {
        logger.Error($"[{this.version}] Could not start listening for jobs.");
      }

      return startOk;
    }

    /// <summary>Runs the job recovery. The jobs are back to be spooled.</summary>
    public void RunJobRecovery() {
      this.jobReceiver.RunJobRecovery();
    }

    /// <summary>
    /// Stops communication with UI and providers, stops listening and tries to spool all remaining in-progress jobs.
    /// Returns (optionally) usernames.
    /// </summary>
    /// <returns>The <see cref="Dictionary{String,String}"/>.</returns>
    public Dictionary<string, string> StopCommunication(SpoolerInterface.RemoteTask finishingRequestHandling, string newUiPath = "", SpoolerInterface.IPrintNotifier surrogateNotifier = null) {
      logger.Info($"[{this.version}] Stopping spooler communication.");
      this.configurationProvider?.Stop();
      var userNameCache = this.jobReceiver?.StopProcessingJobs(newUiPath);
      // Following task ensures the spooler finishes all its work even if the last job has been "handed over" to GS for printing, AFTER the communication stopped and the remote service host gracefully closed this appdomain.
      var stoppingService = this.service.Stop(surrogateNotifier);
      _ = Task
        .Run(async () => {
          try {
            await stoppingService.ConfigureAwait(false);
            logger.Debug("Remaining job printing and deleting finished.");
            finishingRequestHandling.SetCompleted(true);
          } catch (Exception e) {
            logger.Error(e, $"[{this.version}] Remaining job printing and deleting failed.");
            finishingRequestHandling.SetCompleted(false);
          }
        });
      return userNameCache;
    }

    /// <summary>
    ///   Finalizes and stops this instance.
    /// </summary>
    public void Stop(SpoolerInterface.RemoteTask stopping) {
      logger.Info($"[{this.version}] Stopping spooler.");
      var receiverStopped = this.jobReceiver.StopReceivingJobs();
      // Following task finishes receiving jobs without blocking the caller.
      _ = Task
        .Run(async () => {
          try {
            try {
              await receiverStopped.ConfigureAwait(false);
            } finally {
              Dispose();
            }
            logger.Debug($"[{this.version}] Remaining job receiving finished, all dependencies disposed.");
            stopping.SetCompleted(true);
          } catch (Exception e) {
            logger.Error(e, $"[{this.version}] Remaining job receiving or disposing failed.");
            stopping.SetCompleted(false);
          }
        });
    }

    #endregion Public Methods and Operators

    #region Methods

    /// <summary>
    ///   Bootstraps the container.
    /// </summary>
    private void BootstrapContainer() {
      logger.Debug($"[{this.version}] Configuring and installing Castle Windsor");
      this.Container = new WindsorContainer();
      this.Container.AddFacility<TypedFactoryFacility>();
      this.Container.Install(
        Castle.Windsor.Installer.FromAssembly
          .InDirectory(
            new AssemblyFilter(
              Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location))));

      this.service = this.Container.Resolve<ISpoolerService>();
      this.jobReceiver = this.Container.Resolve<JobReceiver.IJobReceiver>();
      this.configurationProvider = this.Container.Resolve<IConfigurationProvider>();
      configuration = this.Container.Resolve<IConfiguration>();
    }

    /// <summary>
    ///   Logs the environment details.
    /// </summary>
    private void LogEnvironmentDetails() {
      logger.Info($"[{this.version}] Initializing.");
      logger.LogDotNetEnvironment($"[{this.version}] ");

      logger.Info($"System encoding set to [{Encoding.Default.WebName}].");
    }

    /// <summary>
    /// Disposes this instance and all the dependencies.
    /// </summary>
    private void Dispose() {
      this.Container?.Dispose();
      this.Container = null;
      this.activityScope?.Dispose();
      this.activityScope = null;
    }

    #endregion Methods

    public override object InitializeLifetimeService() {
      return null;
    }

    /// <summary>
    /// Handles the UnhandledException event of the CurrentDomain control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="System.UnhandledExceptionEventArgs"/> instance containing the event data.</param>
    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
      try {
        logger.ErrorWithDump(e.ExceptionObject as Exception, "Unhandled exception encountered.",
          configuration.DumpMemoryOnCrash);
      }
      catch {
        // do not crash as unhandled exception occurred just now!
      }
    }

  }

  public interface ISpoolerService {

    #region Public Methods and Operators

    Task<bool> Start();

    Task Stop(SpoolerInterface.IPrintNotifier surrogateNotifier = null);

    #endregion Public Methods and Operators

    #region Public Properties

    SpoolerInterface.IPrintNotifier PrintNotificationQueue { get; }

    #endregion Public Properties

  }
}
