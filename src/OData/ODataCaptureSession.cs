/*
 * The responses of one document's named requests, kept so that later requests, completion and
 * inspection can refer to them. A change of environment drops them; a request name that leaves
 * the document drops its response. Each change of what is kept advances the epoch, so an
 * inspection made against an older state can be recognised as stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraneNia.OData
{
    internal sealed class ODataCaptureSession
    {
        private readonly object gate = new object();
        private readonly Dictionary<string, ODataCapturedResponse> captured = new Dictionary<string, ODataCapturedResponse>(StringComparer.Ordinal);
        private DataverseEnvironment? environment;
        private bool closed;

        public long Epoch { get; private set; }

        public void SetEnvironment(DataverseEnvironment? selected)
        {
            lock (gate)
            {
                if (environment == selected) return;
                environment = selected;
                Drop(captured.Keys.ToArray());
            }
        }

        public void AdvanceEpoch()
        {
            lock (gate) Epoch++;
        }

        public void Update(ODataDocument document)
        {
            var names = new HashSet<string>(document.Requests.Select(request => request.RequestName), StringComparer.Ordinal);
            lock (gate) Drop(captured.Keys.Where(name => !names.Contains(name)).ToArray());
        }

        public ODataCapturedResponse? Get(string name)
        {
            lock (gate) return captured.TryGetValue(name, out var response) ? response : null;
        }

        /// <summary>Keeps a named request's response for the environment it was sent to; the session owns it.</summary>
        public void Set(string name, ODataCapturedResponse response, DataverseEnvironment sentTo)
        {
            lock (gate)
            {
                if (closed || environment != sentTo)
                {
                    response.Dispose();
                    return;
                }
                Drop(new[] { name });
                captured[name] = response;
            }
        }

        public bool AreInspectionsCurrent(IReadOnlyDictionary<string, ODataCapturedResponse> inspected, long epoch)
        {
            lock (gate) return epoch == Epoch && inspected.All(pair => captured.TryGetValue(pair.Key, out var current) && current == pair.Value);
        }

        public void Close()
        {
            lock (gate)
            {
                closed = true;
                Drop(captured.Keys.ToArray());
            }
        }

        private void Drop(string[] names)
        {
            foreach (var name in names)
            {
                if (!captured.TryGetValue(name, out var response)) continue;
                captured.Remove(name);
                response.Dispose();
            }
            Epoch++;
        }
    }
}
