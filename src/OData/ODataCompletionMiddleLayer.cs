/*
 * The middle layer of the OData language client: Visual Studio hands it each message between the
 * editor and `branenia odata lsp`. Completion requests pass through to the server as they are; every
 * other message goes straight on.
 */
using System;
using System.Threading.Tasks;
using Microsoft.VisualStudio.LanguageServer.Client;
using Newtonsoft.Json.Linq;

namespace BraneNia.OData;

internal sealed class ODataCompletionMiddleLayer : ILanguageClientMiddleLayer
{
   public static ODataCompletionMiddleLayer Instance { get; } = new();

   public bool CanHandle(string methodName) => methodName == "textDocument/completion";

   public Task HandleNotificationAsync(string methodName, JToken methodParam, Func<JToken, Task> sendNotification)
      => sendNotification(methodParam);

   public Task<JToken> HandleRequestAsync(string methodName, JToken methodParam, Func<JToken, Task<JToken>> sendRequest)
      => sendRequest(methodParam);
}
