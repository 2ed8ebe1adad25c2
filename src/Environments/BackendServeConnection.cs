/*
 * The Visual Studio side of `branenia backend serve`: one back-end process, started on first use, that
 * takes one JSON request per line and answers with JSON event lines carrying the request's id. A
 * request waits for its final event (catalog, identity, signedIn, signedOut, response or error);
 * "instructions" and "pipe" events are handed to the caller on the way. An error event becomes an
 * exception; a process that ends fails every waiting request, and the next request starts a new one.
 * The exported instance, on the bundled back end, is the one that the extension's parts share.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BraneNia.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BraneNia.Environments
{
    [Export]
    internal sealed class BackendServeConnection : IDisposable
    {
        /// <summary>
        /// Called each time a process has to be started, so the proxy option is read again at every
        /// restart.
        /// </summary>
        private readonly Func<ProcessStartInfo> startInfo;
        /// <summary>
        /// Guards the swap of process and input. writeGate, in contrast, makes sure that lines from
        /// concurrent requests never interleave on stdin.
        /// </summary>
        private readonly object gate = new object();
        private readonly SemaphoreSlim writeGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Keyed by request id: SendAsync adds and removes entries, and the reader task looks them
        /// up.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, Waiter> waiting = new ConcurrentDictionary<Guid, Waiter>();
        private Process process;
        private StreamWriter input;

        public BackendServeConnection() : this(() =>
        {
            var startInfo = CliBackendClient.CreateBundledStartInfo("backend serve");
            CliBackendClient.ConfigureHostEnvironment(startInfo, GeneralOptions.Instance.Proxy);
            return startInfo;
        })
        {
        }

        public BackendServeConnection(Func<ProcessStartInfo> startInfo) => this.startInfo = startInfo;

        /// <summary>Sends <paramref name="request"/> (an operation and its fields) and returns its final event.</summary>
        public async Task<JObject> SendAsync(JObject request, CancellationToken cancellationToken, Action<JObject> progress = null)
        {
            var id = Guid.NewGuid();
            var waiter = new Waiter(progress);
            request["id"] = id.ToString();
            // Registered before the request is written, so an answer that comes back at once still
            // finds its waiter.
            waiting[id] = waiter;
            try
            {
                var writer = Start();
                await WriteAsync(writer, request).ConfigureAwait(false);
                // Cancelling does not abandon the wait. It writes a cancel line with the same id,
                // and the request then ends on the back end's answer. Disposing the registration
                // stops later cancels from sending anything.
                using (cancellationToken.Register(() => _ = WriteAsync(writer, new JObject { ["id"] = id.ToString(), ["operation"] = "cancel" })))
                {
                    var answer = await waiter.Answer.Task.ConfigureAwait(false);
                    if ((string)answer["kind"] == "error")
                    {
                        // An answer such as {"kind":"error","code":"cancelled"} becomes
                        // OperationCanceledException carrying the caller's token; any other error
                        // becomes InvalidOperationException with the back end's message or a fixed
                        // text.
                        if ((string)answer["code"] == "cancelled")
                            throw new OperationCanceledException((string)answer["message"], cancellationToken);
                        throw new InvalidOperationException((string)answer["message"] ?? "The BraneNia back end reported an error.");
                    }
                    return answer;
                }
            }
            finally
            {
                // Removed on every outcome, so lines that arrive later with this id are dropped by
                // ReadAsync.
                waiting.TryRemove(id, out _);
            }
        }

        private StreamWriter Start()
        {
            lock (gate)
            {
                // A live process is reused. Otherwise the old one is disposed and a new one is
                // started with its own reader.
                if (process is { HasExited: false })
                    return input;
                process?.Dispose();
                process = Process.Start(startInfo()) ?? throw new InvalidOperationException("Could not start the BraneNia back end.");
                // UTF8Encoding(false) writes no byte-order mark ahead of the first JSON line;
                // AutoFlush sends each line as soon as it is written.
                input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
                var output = new StreamReader(process.StandardOutput.BaseStream, Encoding.UTF8);
                // Lines from stderr go to Trace only; they never reach a waiter.
                process.ErrorDataReceived += (_, args) => { if (args.Data is { } text) Trace.WriteLine(text, "BraneNia back end"); };
                process.BeginErrorReadLine();
                // The reader is not awaited. Its failures reach the callers through FailAll.
                Task.Run(() => ReadAsync(output));
                return input;
            }
        }

        private async Task WriteAsync(StreamWriter writer, JObject line)
        {
            await writeGate.WaitAsync().ConfigureAwait(false);
            try
            {
                await writer.WriteLineAsync(line.ToString(Formatting.None)).ConfigureAwait(false);
            }
            catch (IOException exception)
            {
                // An IOException fails every waiting request, not just the one that was writing;
                // other exceptions propagate to the caller.
                FailAll(exception);
            }
            finally
            {
                writeGate.Release();
            }
        }

        private async Task ReadAsync(StreamReader output)
        {
            try
            {
                // ReadLineAsync returns null at end of stream, which ends the loop.
                while (await output.ReadLineAsync().ConfigureAwait(false) is { } line)
                {
                    var answer = JObject.Parse(line);
                    // Lines with no parsable id, or whose request has already finished, are
                    // skipped.
                    if (!Guid.TryParse((string)answer["id"], out var id) || !waiting.TryGetValue(id, out var waiter))
                        continue;
                    // Progress events run on the reader task in arrival order. A second final
                    // event for the same id is ignored by TrySetResult.
                    if ((string)answer["kind"] is "instructions" or "pipe")
                        waiter.Progress?.Invoke(answer);
                    else
                        waiter.Answer.TrySetResult(answer);
                }
                FailAll(new InvalidOperationException("The BraneNia back end stopped."));
            }
            catch (Exception exception)
            {
                // A line that is not valid JSON makes JObject.Parse throw, which fails all waiters
                // and stops reading this process.
                FailAll(exception);
            }
        }

        private void FailAll(Exception exception)
        {
            // TrySetException leaves requests that have already completed as they are.
            foreach (var waiter in waiting.Values)
                waiter.Answer.TrySetException(exception);
        }

        public void Dispose()
        {
            lock (gate)
            {
                // Closing input ends the process's stdin. Setting process to null makes the next
                // Start launch a new one.
                input?.Dispose();
                process?.Dispose();
                process = null;
            }
        }

        private sealed class Waiter
        {
            public Waiter(Action<JObject> progress) => Progress = progress;

            /// <summary>
            /// RunContinuationsAsynchronously keeps SendAsync continuations off the reader task, so
            /// TrySetResult returns at once and reading goes on.
            /// </summary>
            public TaskCompletionSource<JObject> Answer { get; } = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);

            public Action<JObject> Progress { get; }
        }
    }
}
