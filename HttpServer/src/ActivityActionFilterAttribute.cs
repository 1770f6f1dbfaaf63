/*
 * Gives each Web API action its own activity scope. OnActionExecuting creates an ActivityScope
 * before the action runs and stores it in the request's OWIN environment under a fixed key.
 * OnActionExecuted reads it back from there and disposes it. The two methods share state only
 * through that environment entry, so the store must happen before the lookup.
 */
namespace HttpServer
{
    using System.Net.Http;
    using System.Web.Http.Controllers;
    using System.Web.Http.Filters;
    using NLog;

    using Logging;

    /// <summary>
    /// Causes NLog ActivityScope to be propagated thru the http request.
    /// </summary>
    public sealed class ActivityActionFilterAttribute : ActionFilterAttribute
    {
        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The activity scope key.
        /// </summary>
        private const string activityScopeKey = "ActivityScope";

        /// <inheritdoc />
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            logger.Trace($"Http request received [{actionContext.ActionDescriptor.ActionName}], switching context.");
            // The OWIN environment belongs to the request, so the scope travels with it to
            // OnActionExecuted; a field on this attribute would not work, because one filter
            // instance serves every request.
            actionContext.Request.GetOwinEnvironment()[activityScopeKey] = new ActivityScope();

            base.OnActionExecuting(actionContext);
        }

        /// <inheritdoc />
        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            // The base handling runs first, so the scope is still alive during it; it is disposed
            // only after the finishing trace message has been logged.
            base.OnActionExecuted(actionExecutedContext);
            logger.Trace($"Http request handling finished [{actionExecutedContext.ActionContext.ActionDescriptor.ActionName}], switching context.");
            ((ActivityScope)actionExecutedContext.Request.GetOwinEnvironment()[activityScopeKey]).Dispose();
        }
    }
}
