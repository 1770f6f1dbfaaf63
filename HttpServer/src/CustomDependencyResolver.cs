namespace HttpServer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Http.Dependencies;
    using Castle.Windsor;

    /// <summary>
    /// Providing service dependent on scope.
    /// </summary>
    internal class CustomDependencyResolver : IDependencyResolver
    {
        /// <summary>
        /// The container.
        /// </summary>
        private readonly IWindsorContainer container;

        /// <summary>
        /// Initializes a new instance of the <see cref="CustomDependencyResolver"/> class.
        /// </summary>
        /// <param name="container">
        /// The container.
        /// </param>
        public CustomDependencyResolver(IWindsorContainer container)
        {
            this.container = container;
        }

        /// <inheritdoc />
        public object GetService(Type t)
        {
            return this.container.Kernel.HasComponent(t) ? this.container.Resolve(t) : null;
        }

        /// <inheritdoc />
        public IEnumerable<object> GetServices(Type t)
        {
            return this.container.ResolveAll(t).Cast<object>();
        }

        /// <inheritdoc />
        public IDependencyScope BeginScope()
        {
            return new WindsorDependencyScope(this.container);
        }

        /// <inheritdoc />
        public void Dispose()
        {
        }
    }
}
