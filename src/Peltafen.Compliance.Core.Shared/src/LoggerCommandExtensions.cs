/*
 * Formats a database command for the log. WriteCommand first checks that the chosen level is on,
 * and only then builds one message. The message holds the caller's text, the command text on one
 * line, and a line per parameter.
 */
using System;
using System.Data;
using System.Text;
using Abp.Logging;
using Castle.Core.Logging;

namespace Peltafen.Compliance
{
    public static class LoggerCommandExtensions
    {
        /// <summary>
        /// Logs the message, the command text and each parameter (name, type and value) at the
        /// given level; nothing is built when that level is off.
        /// </summary>
        public static void WriteCommand(this ILogger logger, IDbCommand command, string message, LogSeverity severity = LogSeverity.Debug)
        {
            if (logger == null || command == null)
            {
                return;
            }

            var enabled = severity switch
            {
                LogSeverity.Debug => logger.IsDebugEnabled,
                LogSeverity.Info => logger.IsInfoEnabled,
                LogSeverity.Warn => logger.IsWarnEnabled,
                LogSeverity.Error => logger.IsErrorEnabled,
                _ => logger.IsFatalEnabled
            };

            if (!enabled)
            {
                return;
            }

            var text = new StringBuilder(1024);
            text.AppendLine(message);
            text.Append("  CommandText: ");
            // Only Environment.NewLine sequences are replaced, so on Windows a lone "\n" stays. A
            // null CommandText appends nothing.
            text.Append(command.CommandText?.Replace(Environment.NewLine, " "));

            foreach (IDataParameter parameter in command.Parameters)
            {
                text.AppendLine();
                // A null value prints as empty text, e.g. "Parameter: @id Int64 Value =  ;".
                text.Append($"    Parameter: {parameter.ParameterName} {parameter.DbType} Value = {parameter.Value} ;");
            }

            logger.Log(severity, text.ToString());
        }
    }
}
