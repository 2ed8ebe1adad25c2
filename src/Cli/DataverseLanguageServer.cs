/*
 * Deserializes JSON-RPC messages and falls back when the base formatter rejects one with
 * InvalidOperationException. The fallback applies only to UTF-8 content whose root is an object
 * with a string "method" and an array "params": that member is dropped and the message is
 * deserialized again. Both interface overloads share one helper, and the single-argument overload
 * uses the formatter's own Encoding.
 */
#nullable enable
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace BraneNia.Cli;

internal sealed record DataverseCompletionData(string BraneniaSymbol);

internal sealed class LspFormatter : SystemTextJsonFormatter, IJsonRpcMessageTextFormatter
{
    JsonRpcMessage IJsonRpcMessageFormatter.Deserialize(ReadOnlySequence<byte> content)
        => DeserializeMessage(content, Encoding);

    JsonRpcMessage IJsonRpcMessageTextFormatter.Deserialize(ReadOnlySequence<byte> content, Encoding encoding)
        => DeserializeMessage(content, encoding);

    /// <summary>
    /// Any other failure, or a message that does not meet the fallback's shape, surfaces the
    /// original exception unchanged.
    /// </summary>
    private JsonRpcMessage DeserializeMessage(ReadOnlySequence<byte> content, Encoding encoding)
    {
        try
        {
            return Deserialize(content, encoding);
        }
        catch (InvalidOperationException) when (encoding.CodePage == Encoding.UTF8.CodePage)
        {
            // JsonDocument reads the raw bytes as UTF-8, which is why the catch filter requires a
            // UTF-8 code page.
            using var document = JsonDocument.Parse(content);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("method", out var methodElement) ||
                methodElement.ValueKind != JsonValueKind.String ||
                !root.TryGetProperty("params", out var paramsElement) ||
                paramsElement.ValueKind != JsonValueKind.Array)
            {
                // A bare throw rethrows the original exception with its stack intact.
                throw;
            }

            var buffer = new ArrayBufferWriter<byte>();
            using (var writer = new Utf8JsonWriter(buffer))
            {
                writer.WriteStartObject();
                foreach (var property in root.EnumerateObject())
                {
                    if (!property.NameEquals("params"))
                    {
                        property.WriteTo(writer);
                    }
                }
                writer.WriteEndObject();
            }

            // For example, {"jsonrpc":"2.0","method":"x","params":[1]} is retried as
            // {"jsonrpc":"2.0","method":"x"}, and every other member keeps its original order.
            return Deserialize(new ReadOnlySequence<byte>(buffer.WrittenMemory), encoding);
        }
    }
}
