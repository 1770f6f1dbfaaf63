// Stand-in for Topshelf.Linux, which is not served: it would switch Topshelf to a Linux host where
// one is available. Topshelf's own console host runs the service under Mono, so this stand-in
// leaves the configuration as it is.
namespace Topshelf
{
    using Topshelf.HostConfigurators;

    public static class LinuxHostConfiguratorExtensions
    {
        public static void UseLinuxIfAvailable(this HostConfigurator configurator)
        {
        }
    }
}
