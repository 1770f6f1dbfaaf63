/*
 * Registers Performance as the IPerformance implementation, so Windsor's default singleton
 * lifestyle gives every resolver one shared instance.
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Performance
{
    public class PerformanceInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(Component.For<IPerformance>().ImplementedBy<Performance>());
        }
    }
}
