using Microsoft.Extensions.Logging;
using Serilog.Context;

namespace PrescriptionGatewayService.Services
{
    /// <summary>
    /// Helpers that mark log lines as "milestones" - the sparse, human-readable trace of what
    /// happens to a request - so they can be separated from the high-volume detailed log.
    ///
    /// <para>
    /// The mechanism is the Serilog <c>Milestone</c> property, pushed onto the ambient
    /// <see cref="LogContext"/> only for the duration of the call.
    /// </para>
    /// </summary>
    public static class MilestoneLog
    {
        /// <summary>
        /// Writes an "Information" line that is marked as a milestone.
        /// </summary>
        public static void LogMilestone(this ILogger logger, string message, params object[] args)
        {
            // The property exists only inside this using block. Only sinks whose Serilog pipeline
            // enriches from LogContext see it.
            using (LogContext.PushProperty("Milestone", true))
            {
                logger.LogInformation(message, args);
            }
        }

        /// <summary>
        /// Returns a Serilog logger that marks every line it writes as a milestone.
        /// </summary>
        public static Serilog.ILogger Milestone(this Serilog.ILogger logger) => logger.ForContext("Milestone", true);
    }
}
