namespace HttpServer
{
    using System.Web.Http.ExceptionHandling;

    using NLog;

    /// <summary>
    /// Used as a log handler for unhandled http exceptions.
    /// </summary>
    public sealed class UnhandledExceptionLogger : ExceptionLogger
    {
        /// <summary>
        /// The logger.
        /// </summary>
        private readonly ILogger logger = LogManager.GetCurrentClassLogger();

        /// <inheritdoc />
        public override void Log(ExceptionLoggerContext context)
        {
            this.logger.Error(context.Exception, $"An unhandled exception occurred.");

            base.Log(context);
        }
    }
}
