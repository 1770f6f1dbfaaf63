/*
 * Registers JobStore with the Windsor container, so each component that asks for an IJobStore
 * receives a JobStore.
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace JobStores
{
    public class JobStoreInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(Component.For<IJobStore>().ImplementedBy<JobStore>());
        }
    }
}
