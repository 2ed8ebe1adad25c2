/*
 * Generic logger contract: a formatter turns state and exception into text, and scopes are
 * disposable.
 */
using System;

namespace BraneNia.Logging.Compatibility
{
	public interface ILogger
	{
		void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, String> formatter);
		Boolean IsEnabled(LogLevel logLevel);
		IDisposable BeginScope<TState>(TState state);
	}
}
