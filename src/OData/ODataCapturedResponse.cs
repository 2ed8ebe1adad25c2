#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;

namespace BraneNia.OData;

/// <summary>One completely read response retained for data and assertions.</summary>
internal sealed class ODataCapturedResponse : IDisposable {
	/// <summary>Initializes an empty response.</summary>
	public ODataCapturedResponse() { }

	/// <summary>Initializes a challenge-free response snapshot.</summary>
	public ODataCapturedResponse(string body, IReadOnlyDictionary<string, string> headers, string? principal) {
		Body = body ?? throw new ArgumentNullException(nameof(body));
		Headers = headers;
		Principal = principal;
	}

	public string Body { get; set; } = "";
	public ODataStoredBody? StoredBody { get; set; }
	public long ContentByteLength { get; set; }

	/// <summary>Opens a disposable reader over completely read body content.</summary>
	public TextReader OpenBody() =>
		StoredBody?.OpenText() ?? new StringReader(Body);

	public void Dispose() => StoredBody?.Release();
	public ODataResponseCompletion[] GetBodyCompletion(string path, CancellationToken token) {
		lock (completion) if (completion.TryGetValue(path, out var cached)) return cached;
		var computed = ODataResponseReferences.DescribePath(this, path, token);
		lock (completion) {
			if (completion.Count >= 32) completion.Clear();
			completion[path] = computed;
		}
		return computed;
	}
	private readonly Dictionary<string, ODataResponseCompletion[]> completion = new(StringComparer.Ordinal);
	/// <summary>Replaces safe header copies; credential-bearing challenge headers are rejected.</summary>
	public IReadOnlyDictionary<string, string> Headers {
		get => headers;
		set {
			if (value == null) throw new ArgumentNullException(nameof(value));
			var copy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (var header in value) {
				if (IsCredentialHeader(header.Key)) throw new ArgumentException($"Credential header '{header.Key}' cannot be captured.", nameof(value));
				copy.Add(header.Key, header.Value);
			}
			headers = new ReadOnlyDictionary<string, string>(copy);
		}
	}
	private IReadOnlyDictionary<string, string> headers =
		new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
	public string? Principal { get; set; }

	public static bool IsCredentialHeader(string name) =>
		name.Equals("Authorization", StringComparison.OrdinalIgnoreCase) ||
		name.Equals("Proxy-Authorization", StringComparison.OrdinalIgnoreCase) ||
		name.Equals("WWW-Authenticate", StringComparison.OrdinalIgnoreCase) ||
		name.Equals("Proxy-Authenticate", StringComparison.OrdinalIgnoreCase) ||
		name.Equals("Authentication-Info", StringComparison.OrdinalIgnoreCase) ||
		name.Equals("Proxy-Authentication-Info", StringComparison.OrdinalIgnoreCase) ||
		name.Equals("Cookie", StringComparison.OrdinalIgnoreCase) ||
		name.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase) ||
		name.Equals("X-Api-Key", StringComparison.OrdinalIgnoreCase) ||
		name.Equals("X-Auth-Token", StringComparison.OrdinalIgnoreCase) ||
		name.Equals("X-Access-Token", StringComparison.OrdinalIgnoreCase) ||
		name.Equals("X-Ms-Authorization-Auxiliary", StringComparison.OrdinalIgnoreCase);
}

/// <summary>No usable captured response state was preserved for data or assertions.</summary>
internal sealed class ODataMissingCaptureException : FormatException {
	/// <summary>Initializes the exception.</summary>
	public ODataMissingCaptureException()
		: base("No captured response.") { }
}

/// <summary>A scalar selection could not return one deterministic value.</summary>
internal sealed class ODataScalarSelectionException : FormatException {
	/// <summary>Initializes an exception with its precise assertion kind.</summary>
	public ODataScalarSelectionException(ODataAssertionErrorKind kind) => Kind = kind;

	/// <summary>Precise scalar failure kind for assertion reporting.</summary>
	public ODataAssertionErrorKind Kind { get; }
}
