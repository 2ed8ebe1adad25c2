using System.Net;
using System.Text.Json;
using Newtonsoft.Json.Linq;

namespace BraneNia.OData;

/// <summary>JSON path or XML expression selectable from a captured body.</summary>
readonly record struct ODataResponseCompletion(string Text, string Type);

/// <summary>Explicit successful manual response and the principal whose references it may use.</summary>
sealed class ODataCapturedResponse : IDisposable {
    readonly Dictionary<string, ODataResponseCompletion[]> completion =
        new(StringComparer.Ordinal);
    IReadOnlyDictionary<string, string> headers = new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));

    /// <summary>Captured representation; absence prohibits capture references.</summary>
    public string Body { get; set; } = "";
    /// <summary>Rehydratable external body; the reference owns one lifecycle share.</summary>
    public ODataStoredBody? StoredBody { get; set; }
    /// <summary>Full body length represented by whichever body source is used.</summary>
    public long ContentByteLength { get; set; }
    /// <summary>Opens either the original inline body or its external retained bytes.</summary>
    public TextReader OpenBody() => StoredBody?.OpenText() ?? new StringReader(Body);
    /// <summary>Releases this reference to any external body bytes.</summary>
    public void Dispose() => StoredBody?.Release();

    /// <summary>Cached body-relative navigation candidates.</summary>
    public ODataResponseCompletion[] GetBodyCompletion(string path, CancellationToken token) {
        lock (completion) if (completion.TryGetValue(path, out var cached)) return cached;
        var value = ODataResponseReferences.DescribePath(this, path, token);
        lock (completion) {
            if (completion.Count >= 32) completion.Clear();
            completion[path] = value;
        }
        return value;
    }
    /// <summary>Successful response headers excluding same-origin credential material.</summary>
    public IReadOnlyDictionary<string, string> Headers {
        get => headers;
        set {
            if (value is null) throw new ArgumentNullException(nameof(value));
            var copy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in value) {
                if (IsCredentialHeader(item.Key)) {
                    throw new ArgumentException($"Credential header '{item.Key}' cannot be captured.", nameof(value));
                }
                copy.Add(item.Key, item.Value);
            }
            headers = new System.Collections.ObjectModel.ReadOnlyDictionary<string,string>(copy);
        }
    }
    /// <summary>Local user or trusted subject for whom the bytes were successfully fetched.</summary>
    public string? Principal { get; set; }
    /// <summary>Creates one captured response value.</summary>
    public ODataCapturedResponse() { }
    /// <summary>Creates one fully initialized captured response value.</summary>
    public ODataCapturedResponse(string body, IReadOnlyDictionary<string, string> headers, string? principal) {
        Body = body ?? throw new ArgumentNullException(nameof(body));
        Headers = headers;
        Principal = principal;
    }
    /// <summary>Whether a header may carry credentials and must stay outside immutable capture state.</summary>
    public static bool IsCredentialHeader(string name) =>
           name.Equals("Authorization", StringComparison.OrdinalIgnoreCase)
        || name.Equals("Proxy-Authorization", StringComparison.OrdinalIgnoreCase)
        || name.Equals("WWW-Authenticate", StringComparison.OrdinalIgnoreCase)
        || name.Equals("Proxy-Authenticate", StringComparison.OrdinalIgnoreCase)
        || name.Equals("Authentication-Info", StringComparison.OrdinalIgnoreCase)
        || name.Equals("Proxy-Authentication-Info", StringComparison.OrdinalIgnoreCase)
        || name.Equals("Cookie", StringComparison.OrdinalIgnoreCase)
        || name.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase)
        || name.Equals("X-Api-Key", StringComparison.OrdinalIgnoreCase)
        || name.Equals("X-Auth-Token", StringComparison.OrdinalIgnoreCase)
        || name.Equals("X-Access-Token", StringComparison.OrdinalIgnoreCase)
        || name.Equals("X-Ms-Authorization-Auxiliary", StringComparison.OrdinalIgnoreCase);
}
/// <summary>Variable is bound while no manual response has been captured.</summary>
sealed class ODataMissingCaptureException : FormatException {
    /// <summary>Creates a missing-capture error.</summary>
    public ODataMissingCaptureException() : base("No captured response.") { }
}
/// <summary>Scalar selection failure kind.</summary>
sealed class ODataScalarSelectionException(ODataAssertionErrorKind kind) : FormatException {
    /// <summary>Failure category.</summary>
    public ODataAssertionErrorKind Kind { get; } = kind;
}
