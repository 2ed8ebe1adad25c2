/*
 * Serves a line-based JSON protocol. RunAsync first writes a ready event, then reads one request
 * per line until input ends or its token fires. Each parsed request gets a linked cancellation
 * source, recorded in running under its id, and runs on the thread pool through HandleAsync.
 * HandleAsync turns AnswerAsync's event, or the thrown exception, into that request's final event.
 * AnswerAsync dispatches by operation to the profile store, the connections or the injected test
 * delegate. Every line goes out through EmitAsync, and instructions or pipe events may come before
 * a request's final event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BraneNia.Connections;

namespace BraneNia.Cli;

/// <summary>
/// The versioned back-end protocol: one <see cref="BackendRequest"/> JSON line in, <see cref="BackendEvent"/> JSON lines out,
/// each carrying the request's id. Requests run side by side; tokens stay in <see cref="BackendConnections"/>.
/// </summary>
internal sealed class BackendServer(
    FileEnvironmentProfileStore profiles,
    BackendConnections connections,
    Func<EnvironmentProfile, InteractiveSignInMethod?, nint, Func<string, Task>, CancellationToken, Task<WhoAmIResult>> test)
{
    /// <summary>
    /// Reported once, in the ready event that RunAsync writes before it reads any request.
    /// </summary>
    public const int Version = 1;

    /// <summary>
    /// The operation names a request may carry. AnswerAsync matches them exactly and
    /// case-sensitively, and RunAsync handles cancel before any dispatch.
    /// </summary>
    public static class Operations
    {
        public const string Catalog = "catalog";
        public const string Save = "save";
        public const string Import = "import";
        public const string ImportVsix = "importVsix";
        public const string Rename = "rename";
        public const string Test = "test";
        public const string SignIn = "signIn";
        public const string SignOut = "signOut";
        public const string Request = "request";
        public const string Cancel = "cancel";
    }

    /// <summary>
    /// Event kinds. Ready goes out once under the empty id, instructions and pipe are interim
    /// events while a request runs, and the rest end a request.
    /// </summary>
    public static class Kinds
    {
        public const string Ready = "ready";
        public const string Catalog = "catalog";
        public const string Instructions = "instructions";
        public const string Identity = "identity";
        public const string SignedIn = "signedIn";
        public const string SignedOut = "signedOut";
        public const string Pipe = "pipe";
        public const string Response = "response";
        public const string Error = "error";
    }

    /// <summary>
    /// FailAsync picks a code from the exception type. Malformed is also set directly for a
    /// duplicate running id, and unknownOperation for an unmatched operation.
    /// </summary>
    public static class Codes
    {
        public const string Configuration = "configuration";
        public const string Connection = "connection";
        public const string SignInRequired = "signInRequired";
        public const string Cancelled = "cancelled";
        public const string Malformed = "malformed";
        public const string UnknownOperation = "unknownOperation";
    }

    /// <summary>
    /// Lets only one writer at a time put out a line, because handlers on the thread pool may emit
    /// at the same moment.
    /// </summary>
    private readonly SemaphoreSlim writeGate = new(1, 1);
    /// <summary>
    /// Holds in-flight request ids. RunAsync adds an entry, HandleAsync removes and disposes it,
    /// and a cancel for an id that isn't here does nothing.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> running = new();
    /// <summary>
    /// Replaced by RunAsync's writer before the ready event is written.
    /// </summary>
    private TextWriter output = TextWriter.Null;

    /// <summary>
    /// Returns when ReadLineAsync yields null, after waiting for all started handlers. If the token
    /// fires, the wait throws, the finally still waits for the handlers, and their linked sources
    /// are cancelled too.
    /// </summary>
    public async Task RunAsync(TextReader input, TextWriter output, CancellationToken cancellationToken)
    {
        this.output = output;
        var tasks = new List<Task>();
        // The ready event answers no request, so it carries Guid.Empty.
        await EmitAsync(new(Guid.Empty, Kinds.Ready) { Version = Version });
        try
        {
            // The console's standard input doesn't observe the token, so the wait for a line ends on it instead.
            while (await input.ReadLineAsync(cancellationToken).AsTask().WaitAsync(cancellationToken) is { } line)
            {
                BackendRequest request;
                try
                {
                    // A line that parses to JSON null becomes a JsonException, so it is reported
                    // as malformed like any unreadable line.
                    request = JsonSerializer.Deserialize(line, BackendJson.Default.BackendRequest)
                        ?? throw new JsonException();
                }
                catch (Exception exception)
                {
                    // A request whose id still reads gets its answer under that id, so its sender stops waiting.
                    await FailAsync(IdOf(line), null, exception);
                    // When IdOf can't read an id, the error goes out under Guid.Empty.
                    continue;
                }
                if (request.Operation == Operations.Cancel)
                {
                    // Cancel writes no event of its own; the target request's handler emits
                    // whatever outcome follows, such as a cancelled error.
                    if (running.TryGetValue(request.Id, out var target)) await target.CancelAsync();
                    continue;
                }
                // Linked to the run's token, so stopping the server also cancels every running
                // request.
                var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // A duplicate id is refused only while the first request is still running; after
                // HandleAsync removes it, the id can be used again.
                if (!running.TryAdd(request.Id, cancellation))
                {
                    cancellation.Dispose();
                    await EmitAsync(new(request.Id, Kinds.Error) { Code = Codes.Malformed, Message = "A request with this id is running." });
                    continue;
                }
                // Prunes handlers that finished successfully, so the list does not grow with every
                // request.
                tasks.RemoveAll(task => task.IsCompletedSuccessfully);
                // Task.Run takes the handler off the reading loop, so later lines are read while
                // earlier requests are still working.
                tasks.Add(Task.Run(() => HandleAsync(request, cancellation)));
            }
        }
        finally
        {
            // Waits for every handler still listed, so no request is still emitting after RunAsync
            // returns.
            await Task.WhenAll(tasks);
        }
    }

    /// <summary>
    /// Gives each request exactly one final event: the answer, or an error tagged with the
    /// request's environment name or, failing that, its profile name.
    /// </summary>
    private async Task HandleAsync(BackendRequest request, CancellationTokenSource cancellation)
    {
        try
        {
            await EmitAsync(await AnswerAsync(request, cancellation.Token));
        }
        catch (Exception exception)
        {
            await FailAsync(request.Id, request.Environment ?? request.Profile?.Name, exception);
        }
        finally
        {
            // The entry is removed before its source is disposed, so a later cancel for this id
            // finds nothing.
            running.TryRemove(request.Id, out _);
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Profile operations break out of the switch and answer with a freshly read catalog. Test,
    /// sign-in, sign-out and request return their own events.
    /// </summary>
    private async Task<BackendEvent> AnswerAsync(BackendRequest request, CancellationToken token)
    {
        var id = request.Id;
        // Interactive sign-in uses this to report instructions as interim events under this
        // request's id.
        Func<string, Task> showInstructions = message => EmitAsync(new(id, Kinds.Instructions) { Message = message });
        switch (request.Operation)
        {
            case Operations.Catalog:
                break;
            case Operations.Save:
                // Save dereferences Profiles without a fallback, while import and importVsix treat
                // a missing list as empty.
                await profiles.SaveAsync(request.Revision ?? Guid.Empty, request.Profiles!, request.Current, token);
                break;
            case Operations.Import:
                await profiles.ImportAsync(request.Profiles ?? [], request.Current, token);
                break;
            case Operations.ImportVsix:
                var renamed = await profiles.ImportVsixAsync(request.ImportSource!, request.Profiles ?? [], request.Current, token);
                // Answers with the catalog plus the profiles the store renamed during the import.
                return new(id, Kinds.Catalog) { Catalog = await profiles.ReadCatalogAsync(token), RenamedProfiles = renamed };
            case Operations.Rename:
                await profiles.RenameAsync(request.Environment!, request.NewName!, token);
                break;
            case Operations.Test:
                // Test uses the profile carried in the request rather than one looked up by name.
                var draft = request.Profile ?? throw new ConnectionConfigurationException("Send the profile to test.");
                // With no method named, test passes null instead of the default method, and that
                // null also decides the principal below.
                var method = request.SignInMethod is null ? (InteractiveSignInMethod?)null : ParseMethod(request.SignInMethod);
                var identity = await test(draft, method, (nint)(request.OwnerWindow ?? 0), showInstructions, token);
                // A principal is read through a token lease only when no interactive method was
                // chosen or the draft has app authentication; otherwise the identity event carries
                // none.
                var principal = method is null || draft.AppAuthentication is not null
                    ? (await connections.GetTokenLeaseAsync(draft, token)).Principal
                    : null;
                return new(id, Kinds.Identity) { Identity = identity, Principal = principal };
            case Operations.SignIn:
                var profile = await FindProfileAsync(request, token);
                // ParseMethod maps null to the default method and rejects unknown names with a
                // configuration error.
                await connections.SignInAsync(profile, ParseMethod(request.SignInMethod), (nint)(request.OwnerWindow ?? 0), showInstructions, token);
                // The principal comes from a token lease taken after sign-in completes.
                return new(id, Kinds.SignedIn) { Principal = (await connections.GetTokenLeaseAsync(profile, token)).Principal };
            case Operations.SignOut:
                await connections.SignOutAsync(await FindProfileAsync(request, token), token);
                return new(id, Kinds.SignedOut);
            case Operations.Request:
                return await SendAsync(request, token);
            // An unknown operation returns an error event instead of throwing, so HandleAsync
            // emits it as an ordinary answer.
            default:
                return new(id, Kinds.Error) { Code = Codes.UnknownOperation, Message = $"Unknown operation '{request.Operation}'." };
        }
        return new(id, Kinds.Catalog) { Catalog = await profiles.ReadCatalogAsync(token) };
    }

    /// <summary>The raw Web API request: its upload and response bodies travel over a local pipe, never through this channel.</summary>
    private async Task<BackendEvent> SendAsync(BackendRequest request, CancellationToken token)
    {
        // The profile is resolved and checked before any pipe is created.
        var profile = await FindProfileAsync(request, token);
        using var message = new HttpRequestMessage(
            new HttpMethod(request.Method ?? "GET"), new Uri(request.Path ?? "", UriKind.RelativeOrAbsolute));
        // A fresh random name for each request keeps concurrent requests on separate pipes, and
        // each pipe accepts one client.
        var pipeName = "branenia-" + Guid.NewGuid().ToString("N");
        await using var pipe = new NamedPipeServerStream(
            pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        string? principal = null;
        // Callback for connections.SendAsync. It takes the principal, announces the pipe, waits
        // for the client, reads any upload and then applies headers. The content has to exist
        // before the header loop so that content headers can land on it.
        async Task ReadyToSendAsync()
        {
            principal = (await connections.GetTokenLeaseAsync(profile, token)).Principal;
            await EmitAsync(new(request.Id, Kinds.Pipe) { Pipe = pipeName });
            await pipe.WaitForConnectionAsync(token);
            if (request.Upload)
            {
                // Reads exactly ContentLength bytes; a stream that ends early makes
                // ReadExactlyAsync throw. With no length, an empty body is used.
                var body = new byte[request.ContentLength ?? 0];
                await pipe.ReadExactlyAsync(body, token);
                message.Content = new ByteArrayContent(body);
            }
            // Each header is tried as a request header first and then as a content header; without
            // content it is dropped.
            foreach (var (name, values) in request.Headers ?? [])
                if (!message.Headers.TryAddWithoutValidation(name, values))
                    message.Content?.Headers.TryAddWithoutValidation(name, values);
        }
        using var response = await connections.SendAsync(profile, message, token, request.ExpectedPrincipal, ReadyToSendAsync);
        // The response body goes down the same pipe the upload came through, and Disconnect then
        // ends the client's stream.
        await response.Content.CopyToAsync(pipe, token);
        await pipe.FlushAsync(token);
        pipe.Disconnect();
        // The final event carries only the status, the merged response and content headers keyed
        // case-insensitively, and the principal; the body went over the pipe.
        return new(request.Id, Kinds.Response)
        {
            Status = (int)response.StatusCode,
            Headers = response.Headers.Concat(response.Content.Headers)
                .ToDictionary(header => header.Key, header => header.Value.ToArray(), StringComparer.OrdinalIgnoreCase),
            Principal = principal,
        };
    }

    /// <summary>
    /// Fails with a configuration error when the named profile is missing. It also fails when the
    /// request gives an organization URL that, once parsed, differs from the stored one.
    /// </summary>
    private async Task<EnvironmentProfile> FindProfileAsync(BackendRequest request, CancellationToken token)
    {
        var profile = await profiles.FindAsync(request.Environment!, token);
        if (profile is null || request.OrganizationUrl is not null
            && EnvironmentProfile.ParseOrganizationUrl(request.OrganizationUrl) != profile.OrganizationUrl)
            throw new ConnectionConfigurationException("The selected Dataverse profile changed.");
        return profile;
    }

    private static InteractiveSignInMethod ParseMethod(string? method) => method switch
    {
        null => InteractiveSignInMethod.Default,
        "browser" => InteractiveSignInMethod.SystemBrowser,
        "wam" => InteractiveSignInMethod.WindowsBroker,
        "device-code" => InteractiveSignInMethod.DeviceCode,
        _ => throw new ConnectionConfigurationException("Use the sign-in method browser, device-code, or wam."),
    };

    /// <summary>
    /// Recovers the id from a line that failed to deserialise. A parse failure, a missing id or a
    /// non-GUID value all give Guid.Empty.
    /// </summary>
    private static Guid IdOf(string line)
    {
        try { return Guid.TryParse((string?)System.Text.Json.Nodes.JsonNode.Parse(line)?["id"], out var id) ? id : Guid.Empty; }
        catch (Exception) { return Guid.Empty; }
    }

    /// <summary>
    /// Malformed and cancelled errors use fixed messages, and other codes pass on the exception
    /// message. A MissingAppCredentialException also adds its reference.
    /// </summary>
    private Task FailAsync(Guid id, string? environment, Exception exception)
    {
        var code = exception switch
        {
            OperationCanceledException => Codes.Cancelled,
            JsonException => Codes.Malformed,
            ConnectionConfigurationException => Codes.Configuration,
            SignInRequiredException => Codes.SignInRequired,
            _ => Codes.Connection,
        };
        return EmitAsync(new(id, Kinds.Error)
        {
            Code = code,
            Message = code switch
            {
                Codes.Malformed => "Send one JSON request object per line.",
                Codes.Cancelled => "Cancelled.",
                _ => exception.Message,
            },
            Environment = environment,
            CredentialReference = (exception as MissingAppCredentialException)?.Reference,
        });
    }

    /// <summary>
    /// Serialises outside the gate and writes and flushes inside it, so each event reaches the
    /// output as one whole, flushed line.
    /// </summary>
    private async Task EmitAsync(BackendEvent backendEvent)
    {
        var line = JsonSerializer.Serialize(backendEvent, BackendJson.Default.BackendEvent);
        await writeGate.WaitAsync();
        try
        {
            await output.WriteLineAsync(line);
            await output.FlushAsync();
        }
        finally
        {
            writeGate.Release();
        }
    }
}
