/*
 * The middle layer of the FetchXML language client: Visual Studio hands it each message between the
 * editor and `branenia fetchxml lsp`. Completion requests pass through to the server as they are;
 * every other message goes straight on.
 */
using System;
using System.Threading.Tasks;
using Microsoft.VisualStudio.LanguageServer.Client;
using Newtonsoft.Json.Linq;

namespace BraneNia.CodeCompletion;

internal sealed class DataverseCompletionMiddleLayer : ILanguageClientMiddleLayer
{
    public static DataverseCompletionMiddleLayer Instance { get; } = new();

    public bool CanHandle(string methodName) => methodName == "textDocument/completion";

    public Task HandleNotificationAsync(string methodName, JToken methodParam, Func<JToken, Task> sendNotification)
        => sendNotification(methodParam);

    public Task<JToken> HandleRequestAsync(string methodName, JToken methodParam, Func<JToken, Task<JToken>> sendRequest)
        => sendRequest(methodParam);
}
