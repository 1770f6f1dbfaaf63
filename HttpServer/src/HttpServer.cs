/*
 * Runs the self-hosted OWIN Web API server and supports stopping it gently. Start binds a
 * certificate to the endpoint when Secure is set, builds the Web API configuration, and starts
 * WebApp. WebApp then calls StartUp to build the pipeline. The first middleware in that pipeline
 * records each request as a task in httpProcessing. Stop completes stopSignal, so new requests get
 * 503, and waits for the recorded tasks before disposing the host. A change to a certificate
 * setting runs Stop and then Start again.
 */
namespace HttpServer
{
    using System;
    using System.Collections.Concurrent;
    using System.IdentityModel.Tokens;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web.Http;
    using System.Web.Http.Controllers;
    using System.Web.Http.Dispatcher;
    using Castle.Windsor;
    using Configuration;
    using Contracts;
    using global::HttpServer.Certificates;
    using JobReceiver;
    using Logging;
    using Microsoft.Owin.Hosting;
    using Microsoft.Owin.Security.ActiveDirectory;
    using NLog;
    using Owin;
    using Logger = NLog.Logger;

    /// <inheritdoc />
    internal class HttpServer : IHttpServer
    {
        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The http configuration.
        /// </summary>
        private readonly IHttpConfiguration httpConfiguration;

        /// <summary>
        /// The security configuration.
        /// </summary>
        private readonly ISecurityConfiguration securityConfiguration;

        /// <summary>
        /// The certificate installer.
        /// </summary>
        private readonly ICertificateInstaller certificateInstaller;

        /// <summary>
        /// The container.
        /// </summary>
        private readonly IWindsorContainer container;

        /// <summary>
        /// The web application.
        /// </summary>
        private IDisposable webApplication;

        /// <summary>
        /// The configuration.
        /// </summary>
        private HttpConfiguration configuration;

        /// <summary>
        /// The counter for active HTTP incoming connections.
        /// </summary>
        private static int connectionCount;

        /// <summary>
        /// Currently processing requests.
        /// </summary>
        private readonly ConcurrentDictionary<Task, byte> httpProcessing = new ConcurrentDictionary<Task, byte>();

        /// <summary>
        /// Stop signal for in-flight connections
        /// </summary>
        private TaskCompletionSource<bool> stopSignal = new TaskCompletionSource<bool>();

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpServer"/> class.
        /// </summary>
        /// <param name="httpConfiguration">
        /// The http configuration.
        /// </param>
        /// <param name="securityConfiguration">
        /// The security configuration.
        /// </param>
        /// <param name="certificateInstaller">
        /// The certificate installer.
        /// </param>
        /// <param name="container">
        /// The container.
        /// </param>
        public HttpServer(IHttpConfiguration httpConfiguration, ISecurityConfiguration securityConfiguration, ICertificateInstaller certificateInstaller, IWindsorContainer container)
        {
            this.httpConfiguration = httpConfiguration;
            this.securityConfiguration = securityConfiguration;
            this.certificateInstaller = certificateInstaller;
            this.container = container;
            // The handler stays attached for the life of this object, so every configuration
            // change passes through ConfigurationChanged.
            this.securityConfiguration.ConfigurationChanged += this.ConfigurationChanged;
        }

        /// <summary>
        /// The configuration changed.
        /// </summary>
        /// <param name="changedValues">
        /// The changed values.
        /// </param>
        private void ConfigurationChanged(string[] changedValues)
        {
            // Only the four certificate settings are compared. GetKey maps each property name to
            // the key that appears in changedValues.
            var httpRelatedConfigurationKeys = new[]
            {
                this.securityConfiguration.GetKey(nameof(ISecurityConfiguration.CertificateSource)),
                this.securityConfiguration.GetKey(nameof(ISecurityConfiguration.CertificateStore)),
                this.securityConfiguration.GetKey(nameof(ISecurityConfiguration.CertificateId)),
                this.securityConfiguration.GetKey(nameof(ISecurityConfiguration.CertificateFilePath)),
            };

            // Any change set that contains none of the certificate keys is ignored, and the server
            // keeps running.
            if (!changedValues.Intersect(httpRelatedConfigurationKeys).Any())
            {
                return;
            }

            // Wait blocks the notifying thread until in-flight requests finish. Start then binds
            // the certificate again and builds a fresh configuration and host.
            this.Stop().Wait();
            this.Start();
        }

        /// <inheritdoc />
        public bool Start()
        {
            logger.Info("Starting HTTP server.");
            // After a Stop the old signal is already completed. Without a new one, every request
            // after a restart would get 503.
            this.stopSignal = new TaskCompletionSource<bool>();
            StartOptions startOptions = new StartOptions();
            var protocol = "http";
            try
            {
                // BindCertificate runs before the URL is built. A failure there, such as an
                // address IPAddress.Parse rejects, lands in the catch and makes Start return
                // false.
                if (this.httpConfiguration.Secure)
                {
                    this.BindCertificate();
                    protocol = "https";
                }

                var listeningOnAddress = httpConfiguration.ListeningOnAddress == "0.0.0.0"
                    ? "+"
                    : httpConfiguration.ListeningOnAddress;
                string baseAddress = $"{protocol}://{listeningOnAddress}:{this.httpConfiguration.SpoolerPort}";
                startOptions.Urls.Add(baseAddress);
                this.CreateConfiguration();
                // The configuration must already exist here, because StartUp hands
                // this.configuration to UseWebApi.
                this.webApplication = WebApp.Start(startOptions, this.StartUp);
                logger.Info($"HTTP server is listening on [{baseAddress}].");
                return true;
            }
            catch (Exception e)
            {
                logger.Error(e, "Could not initialize HTTP server.");
                return false;
            }
        }

        /// <summary>
        /// Bind Windows certificate.
        /// </summary>
        private void BindCertificate()
        {
            string thumbprint;
            this.certificateInstaller.TryInstallCertificate(out thumbprint);
            var ipEndPoint = new IPEndPoint(IPAddress.Parse(this.httpConfiguration.ListeningOnAddress), this.httpConfiguration.SpoolerPort);
            var appId = Assembly.GetExecutingAssembly().GetType().GUID;

            var binding = new SslCertBinding.Net.CertificateBindingConfiguration();
            var bindings = binding.Query(ipEndPoint);
            // An endpoint that already has a binding with the same thumbprint is left as it is. A
            // binding with a different thumbprint is deleted first, then the new one is added.
            if (bindings.Any() && bindings[0].Thumbprint == thumbprint)
            {
                return;
            }

            if (bindings.Any())
            {
                binding.Delete(ipEndPoint);
            }

            // The store must be where the certificate lives: the configured store for Windows
            // store certificates, otherwise My, where InstallCertificate puts them.
            var storeName = this.securityConfiguration.CertificateSource == CertificateSource.WindowsCertificationStore ? this.securityConfiguration.CertificateStore : StoreName.My;
            binding.Bind(new SslCertBinding.Net.CertificateBinding(thumbprint, storeName, ipEndPoint, appId));
        }

        /// <summary>
        /// The create configuration.
        /// </summary>
        public void CreateConfiguration()
        {
            this.configuration = new HttpConfiguration();
            // Removing the XML and form formatters leaves content negotiation to the remaining
            // ones, such as JSON.
            this.configuration.Formatters.Remove(this.configuration.Formatters.XmlFormatter);
            this.configuration.Formatters.Remove(this.configuration.Formatters.FormUrlEncodedFormatter);
            // With the default activator cleared, the controller activator comes from the
            // dependency resolver, which provides the Windsor-registered
            // WindsorControllerActivator.
            this.configuration.Services.Clear(typeof(IHttpControllerActivator));
            this.configuration.DependencyResolver = new CustomDependencyResolver(this.container);
            // Registered globally, so every action gets an activity scope.
            this.configuration.Filters.Add(new ActivityActionFilterAttribute());
            // Authorization is enforced only in Azure Active Directory mode; StartUp uses the same
            // condition to decide on adding the bearer middleware.
            if (this.securityConfiguration.HttpAuthenticationMethod == HttpAuthenticationMethod.AzureActiveDirectory)
            {
                this.configuration.Filters.Add(new AuthorizeWithResponseFilter(this.securityConfiguration));
            }

            this.configuration.MapHttpAttributeRoutes();
            // EnsureInitialized maps the attribute routes now, so route errors surface inside
            // Start's try block instead of on the first request.
            this.configuration.EnsureInitialized();
        }

        /// <inheritdoc />
        public void StartUp(IAppBuilder builder)
        {
            // This is the first middleware, so it wraps authentication and Web API, and its
            // bookkeeping covers the whole request.
            builder.Use(async (context, next) =>
            {
                // Once Stop has signalled, requests are turned away with 503 without reaching Web
                // API, while requests already running go on.
                if (this.stopSignal.Task.IsCompleted)
                {
                    // returns status code 503 when the service is shutting down and 
                    // not executing the pipeline further to preserve in-flight requests.
                    context.Response.StatusCode = 503;
                    return;
                }

                // Each request gets its own completion source. Its Task stays in httpProcessing
                // until the request ends, and that is what Stop waits on.
                var processing = new TaskCompletionSource<bool>();
                try
                {
                    // The counter is static and updated with Interlocked, because requests run at
                    // the same time; it is used only in trace messages.
                    logger.Trace($"Incomming httpConnection. Total number increased to [{Interlocked.Increment(ref connectionCount)}], Request [{context.Request.Path}]");
                    // collect the task to wait on shutdown signal
                    httpProcessing.TryAdd(processing.Task, 0);

                    await next().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    logger.Error(e, $"Error during work on http request.");
                    // Exceptions that escape later middleware are logged and turned into status
                    // 500 here.
                    context.Response.StatusCode = 500;
                }
                finally
                {
                    logger.Trace($"Processing httpConnection finished. Total number decreased to [{Interlocked.Decrement(ref connectionCount)}], Request [{context.Request.Path}]");

                    // only after completion of the processing remove the task and signal the waiter
                    httpProcessing.TryRemove(processing.Task, out byte value);
                    // The entry is removed before SetResult. Stop has already taken its copy of
                    // the keys, so it is released by SetResult, not by the removal.
                    processing.SetResult(true);
                }
            });

            // The bearer middleware comes before UseWebApi, so tokens are checked for the
            // configured tenant and audience before the authorize filter runs.
            if (this.securityConfiguration.HttpAuthenticationMethod == HttpAuthenticationMethod.AzureActiveDirectory)
            {
                builder.UseWindowsAzureActiveDirectoryBearerAuthentication(
                    new WindowsAzureActiveDirectoryBearerAuthenticationOptions
                    {
                        TokenValidationParameters = new TokenValidationParameters
                        {
                            ValidAudience = this.securityConfiguration.AzureApplicationIdUri
                        },
                        Tenant = this.securityConfiguration.AzureActiveDirectoryTenant
                    });
            }
            builder.UseWebApi(this.configuration);
        }

        /// <inheritdoc />
        public async Task Stop()
        {
            logger.Info("Stopping HTTP server.");
            // stop receiving new requests
            stopSignal.TrySetResult(true);
            // wait for the remaining requests to complete
            logger.Debug("Waiting for incoming requests to finish.");
            // Keys takes a copy of the requests in flight at this moment, and Stop waits for all
            // of them. With none in flight, WhenAll completes at once.
            await Task.WhenAll(httpProcessing.Keys).ConfigureAwait(false);
            // The null-conditional calls allow Stop to run before any Start has succeeded.
            // Disposing the web application stops the listener.
            this.webApplication?.Dispose();
            this.configuration?.Dispose();
        }
    }
}
