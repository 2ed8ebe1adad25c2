/*
 * Factory that creates a logger for each category name and is itself disposable.
 */
using System;

namespace BraneNia.Logging.Compatibility;

internal interface ILoggerProvider : IDisposable
{
	ILogger CreateLogger(string categoryName);
}
