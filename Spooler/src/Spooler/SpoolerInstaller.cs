/*
 * Registers the spooler's components with a Windsor container: FileTrigger and the SpoolerService
 * implementation under Windsor's default singleton lifestyle, and a transient job delivery
 * progress source that is handed out through a typed factory.
 */
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

using Common;

namespace Spooler {

  public class SpoolerInstaller : IWindsorInstaller {

    #region IWindsorInstaller Members

    /// <summary>
    /// Performs installation of components into the container.
    /// </summary>
    /// <param name="container">The container.</param>
    /// <param name="store">The configuration store.</param>
    public void Install(IWindsorContainer container, IConfigurationStore store) {
      container.Register(
        Component
          .For<FileTrigger>());
      container.Register(
        Component
          .For<ISpoolerService>()
          .ImplementedBy<SpoolerService>());
      container.Register(
        Component
          .For<IJobDeliveryProgressSource>()
          .ImplementedBy<JobDeliveryProgressSource>()
          .LifestyleTransient());
      // AsFactory relies on the TypedFactoryFacility, which Spooler adds before installing, and
      // each factory call yields a new JobDeliveryProgressSource because that registration is
      // transient.
      container.Register(
        Component.For<IJobDeliveryProgressSourceFactory>()
          .AsFactory());
    }

    #endregion IWindsorInstaller Members

  }

}
