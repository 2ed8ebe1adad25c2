/*
 * Logging inside Visual Studio: IOutputLoggerService writes to the "BraneNia" pane of the Output
 * window, and every ILogger<T> that a part imports writes through it, one line per entry with its
 * level and category.
 */
using System;
using System.ComponentModel.Composition;
using BraneNia.Logging.Compatibility;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace BraneNia.Logging
{
    [Export(typeof(IOutputLoggerService))]
    internal sealed class OutputPaneLoggerService : IOutputLoggerService
    {
        /// <summary>
        /// A fixed pane id, so every call finds the same Output pane once it has been created.
        /// </summary>
        private static readonly Guid PaneId = new Guid("b6f1c8e2-3d4a-4e5b-8c7d-9a0b1c2d3e4f");
        /// <summary>
        /// Set on the first write; if GetPane gives none, it stays null and the next write tries
        /// again.
        /// </summary>
        private IVsOutputWindowPane pane;

        /// <summary>
        /// Returns at once: the write runs later on the main thread, and a failure is reported
        /// through FileAndForget, not to the caller.
        /// </summary>
        public void OutputString(string value) => ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            if (pane is null)
            {
                var output = (IVsOutputWindow)await AsyncServiceProvider.GlobalProvider.GetServiceAsync(typeof(SVsOutputWindow));
                // The await above may resume off the main thread, and the Output window calls
                // below need it.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                var id = PaneId;
                // The two 1 arguments make the pane visible at creation and cleared with the
                // solution.
                output.CreatePane(ref id, "BraneNia", 1, 1);
                output.GetPane(ref id, out pane);
            }
            pane?.OutputStringThreadSafe(value);
        }).FileAndForget("BraneNia/Logging/Output");

        /// <summary>
        /// Local time first, e.g. "14:03:07 Error: BrowserMargin: …"; the trailing newline keeps
        /// one entry per line.
        /// </summary>
        public void Log(LogLevel level, string message) => OutputString($"{DateTime.Now:HH:mm:ss} {level}: {message}{Environment.NewLine}");

        public void LogWarning(string message) => Log(LogLevel.Warning, message);

        public void LogInformation(string message) => Log(LogLevel.Information, message);

        public void LogCritical(string message) => Log(LogLevel.Critical, message);

        public void LogDebug(string message) => Log(LogLevel.Debug, message);

        public void LogError(string message) => Log(LogLevel.Error, message);
    }

    /// <summary>
    /// An open generic export, so each imported ILogger&lt;T&gt; gets its own instance closed over
    /// that T.
    /// </summary>
    [Export(typeof(ILogger<>))]
    internal sealed class OutputPaneLogger<T> : ILogger<T>
    {
        private readonly IOutputLoggerService output;

        [ImportingConstructor]
        public OutputPaneLogger(IOutputLoggerService output) => this.output = output;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // The event id is ignored, and the category is the short name of T.
            if (IsEnabled(logLevel))
                output.Log(logLevel, typeof(T).Name + ": " + formatter(state, exception));
        }

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public IDisposable BeginScope<TState>(TState state) => null;
    }
}
