/*
 * A logger whose category is the type that imports it, and the shortcut that logs an exception as an
 * error with a message.
 */
using System;

namespace BraneNia.Logging.Compatibility
{
	public interface ILogger<out TCategoryName> : ILogger
	{
	}

	public static class LoggerExtensions
	{
		public static void LogError(this ILogger logger, Exception exception, string message) =>
			logger.Log(LogLevel.Error, default, message, exception, (text, error) => error is null ? text : text + Environment.NewLine + error);
	}
}
