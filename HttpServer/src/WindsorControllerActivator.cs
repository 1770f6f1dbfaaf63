namespace HttpServer
{
    using System;
    using System.Net.Http;
    using System.Web.Http.Controllers;
    using System.Web.Http.Dispatcher;
    using Castle.Windsor;

    /// <summary>
    /// The windsor controller activator.
    /// </summary>
    public class WindsorControllerActivator : IHttpControllerActivator
    {
        /// <summary>
        /// The container.
        /// </summary>
        private readonly IWindsorContainer container;

        /// <summary>
        /// Initializes a new instance of the <see cref="WindsorControllerActivator"/> class.
        /// </summary>
        /// <param name="container">
        /// The container.
        /// </param>
        public WindsorControllerActivator(IWindsorContainer container)
        {
            this.container = container;
        }

        /// <inheritdoc />
        public IHttpController Create(HttpRequestMessage request, HttpControllerDescriptor controllerDescriptor, Type controllerType)
        {
            var controller = (IHttpController)this.container.Resolve(controllerType);
            var release = new Release(() => this.container.Release(controller));
            request.RegisterForDispose(release);
            return controller;
        }

        /// <summary>
        /// The release.
        /// </summary>
        private class Release : IDisposable
        {
            /// <summary>
            /// The release.
            /// </summary>
            private readonly Action release;

            /// <summary>
            /// Initializes a new instance of the <see cref="Release"/> class.
            /// </summary>
            /// <param name="release">
            /// The release.
            /// </param>
            public Release(Action release)
            {
                this.release = release;
            }

            public void Dispose()
            {
                this.release();
            }
        }
    }
}
