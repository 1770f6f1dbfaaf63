/*
 * Registers configuration services in a Castle Windsor container. These are the location
 * configuration, one provider serving as both IConfigurationProvider and
 * IConfigurationChangeNotifier, and every interface in this assembly whose name ends in
 * "Configuration". The provider is resolved and its local file loaded during installation, before
 * those interfaces are registered. Each interface is then served by a dictionary adapter over the
 * provider's Configuration dictionary. On every resolve, InjectAttributes gives the key and
 * change-notification attributes the services they call.
 */
using System;
using System.Linq;
using Castle.Components.DictionaryAdapter;
using Castle.MicroKernel;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Configuration.Attributes;
using ConfigurationKeyAttribute = Configuration.Attributes.ConfigurationKeyAttribute;

namespace Configuration
{
    public class ConfigurationInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(Component.For<ILocationConfiguration>().ImplementedBy<LocationConfiguration>());
            container.Register(Component.For<IConfigurationProvider, IConfigurationChangeNotifier>().ImplementedBy<ConfigurationProvider>());

            var adapterFactory = new DictionaryAdapterFactory();
            var configurationProvider = container.Resolve<IConfigurationProvider>();
            // Must run before any adapter is created, because CreateInstance reads Configuration,
            // which stays null until the local file is loaded.
            configurationProvider.InitializeLocalConfiguration();

            container.Register(Types.FromThisAssembly().Where(t => t.IsInterface && t.Name.EndsWith("Configuration")).Configure(c =>
                {
                    c.UsingFactoryMethod((kernel, ctx) =>
                    {
                        var adapterMeta = adapterFactory.GetAdapterMeta(c.Implementation);

                        InjectAttributes(container, adapterMeta);

                        return adapterMeta.CreateInstance(configurationProvider.Configuration as System.Collections.IDictionary, null);
                    });
                }));
        }

        private void InjectAttributes(IWindsorContainer container, DictionaryAdapterMeta metaAdapter)
        {
            // Key attributes receive their services only when both the remote provider and
            // persistence are registered; otherwise they are left untouched.
            var keyProviders = metaAdapter
                .Properties
                .Select(property =>
                    property.Value.Behaviors.OfType<ConfigurationKeyAttribute>().FirstOrDefault())
                .Where(keyProvider =>
                    keyProvider != null &&
                    container.Kernel.HasComponent(typeof(IRemoteConfigurationProvider)) &&
                    container.Kernel.HasComponent(typeof(IConfigurationPersistence)));

            foreach (var keyProvider in keyProviders)
            {
                keyProvider.ConfigurationProvider = container.Resolve<IConfigurationProvider>();
                keyProvider.RemoteConfigurationProvider = container.Resolve<IRemoteConfigurationProvider>();
                keyProvider.ConfigurationPersistence = container.Resolve<IConfigurationPersistence>();
            }

            // Only the first property carrying NotifyConfigurationChangedAttribute gets the
            // notifier. If no property has it, Value on the default pair is null and nothing is
            // assigned.
            var notificator = metaAdapter
                .Properties
                .FirstOrDefault(property => property.Value.Behaviors.Any(b => b is NotifyConfigurationChangedAttribute))
                .Value?.Behaviors.OfType<NotifyConfigurationChangedAttribute>().FirstOrDefault();

            if (notificator != null
                && container.Kernel.HasComponent(typeof(IConfigurationChangeNotifier)))
            {
                notificator.ConfigurationChangeNotifier = container.Resolve<IConfigurationChangeNotifier>();
            }
        }
    }
}
