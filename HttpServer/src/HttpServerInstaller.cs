/*
 * Registers the HTTP server parts with the Windsor container: the server, the controller
 * activator, the certificate installer and the exception logger. The server and the activator are
 * given this same container as an explicit constructor value, because they resolve controllers and
 * services from it.
 */
namespace HttpServer
{
    using Castle.MicroKernel.Registration;
    using Castle.MicroKernel.SubSystems.Configuration;
    using Castle.Windsor;
    using System.Web.Http.Dispatcher;
    using System.Web.Http.ExceptionHandling;
    using global::HttpServer.Certificates;
    using JobReceiver;

    public class HttpServerInstaller : IWindsorInstaller
    {
        /// <inheritdoc />
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // Dependency.OnValue passes this container instance for the IWindsorContainer
            // constructor parameter. With Windsor's default singleton lifestyle, one server
            // instance holds all the shared state.
            container.Register(Component.For<IHttpServer>().ImplementedBy<global::HttpServer.HttpServer>().DependsOn(Dependency.OnValue(typeof(IWindsorContainer), container)));
            container.Register(Component.For<IHttpControllerActivator>().ImplementedBy<WindsorControllerActivator>().DependsOn(Dependency.OnValue(typeof(IWindsorContainer), container)));
            container.Register(Component.For<ICertificateInstaller>().ImplementedBy<CertificateInstaller>());
            // The exception logger can be found through the dependency resolver that
            // CreateConfiguration installs.
            container.Register(Component.For<IExceptionLogger>().ImplementedBy<UnhandledExceptionLogger>());
        }
    }
}
