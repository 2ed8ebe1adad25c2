using System.Text.Json.Serialization;
using BraneNia.Connections;

namespace BraneNia.Connections;

[JsonSerializable(typeof(WhoAmIResult))]
internal sealed partial class DataverseJson : JsonSerializerContext;
