/*
 * Builds and caches the JSON contracts for the document-open message, text positions, ranges and
 * range-formatting requests, and writes each one directly to a Utf8JsonWriter. Each Create_ method
 * returns a contract from a custom converter registered in the options, if there is one. Otherwise
 * it builds object metadata from a property initializer, an optional constructor-parameter
 * initializer and a fast-path serialize handler. The handlers call one another for nested values,
 * so a Range writes two Position objects and an OpenDocument delegates to the TextDocumentItem
 * handler. The public accessors resolve a contract through Options on first use and keep it in a
 * field.
 */
using System.CodeDom.Compiler;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using BraneNia.FetchXml;
using StreamJsonRpc.Protocol;

namespace BraneNia.Cli.FetchXml;

partial class FetchXmlLanguageServer
{
    internal sealed partial class FetchXmlProtocolJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Gives a converter registered in the options priority over the metadata below; either way
        /// the contract is stamped with this context as its originating resolver.
        /// </summary>
        private JsonTypeInfo<OpenDocument> Create_OpenDocument(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<OpenDocument>(options, out JsonTypeInfo<OpenDocument> jsonTypeInfo))
            {
                // OpenDocument has no parameterless creator, so deserialization must go through
                // the one-argument constructor and pass the value read for TextDocument as
                // args[0].
                JsonObjectInfoValues<OpenDocument> objectInfo = new JsonObjectInfoValues<OpenDocument>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new OpenDocument((TextDocumentItem)args[0]),
                    PropertyMetadataInitializer = _ => OpenDocumentPropInit(options),
                    ConstructorParameterMetadataInitializer = OpenDocumentCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(OpenDocument).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, [typeof(TextDocumentItem)], modifiers: null),
                    SerializeHandler = OpenDocumentSerializeHandler,
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                // Only runs when no runtime converter was found; the initializers passed here are
                // stored as delegates and called on demand, not immediately.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Null leaves number handling to whatever the options specify rather than
                // overriding it for this type.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both branches, so a converter-backed contract is also marked as coming from
            // this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes the single TextDocument property, and the setter writes through an accessor
        /// instead of a plain assignment.
        /// </summary>
        private static JsonPropertyInfo[] OpenDocumentPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[1];
            // The value type parameter fixes the property as TextDocumentItem, and the declaring
            // type ties it to OpenDocument for attribute lookup.
            var info0 = new JsonPropertyInfoValues<TextDocumentItem>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(OpenDocument),
                Converter = null,
                Getter = static obj => ((OpenDocument)obj).TextDocument,
                Setter = static (obj, value) => __set_OpenDocument_TextDocument((OpenDocument)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TextDocument",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(OpenDocument).GetProperty("TextDocument", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(TextDocumentItem), types: [], modifiers: null)
            };
            // The two flags below mark the property as non-nullable in both directions, so a null
            // TextDocument is rejected on read and write when the options enforce nullable
            // annotations.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            return properties;
        }

        /// <summary>
        /// Writes the object by hand without going through the property metadata, and reuses the
        /// TextDocumentItem handler for the nested value.
        /// </summary>
        private void OpenDocumentSerializeHandler(Utf8JsonWriter writer, OpenDocument? value)
        {
            // A null message becomes a JSON null literal rather than an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            TextDocumentItem? valueTextDocument = value.TextDocument;
            // A null TextDocument is left out entirely instead of being written as null, so the
            // result is an empty object.
            if (valueTextDocument is not null)
            {
                // The property name comes from a precomputed constant rather than from the
                // PropertyName string, and the nested handler appends the value right after it.
                writer.WritePropertyName(PropName_textDocument);
                TextDocumentItemSerializeHandler(writer, valueTextDocument);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// The single entry has to line up with the constructor: Position 0 matches args[0] in the
        /// creator above, and its Name links the parameter to the TextDocument property.
        /// </summary>
        private static JsonParameterInfoValues[] OpenDocumentCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Parameters are matched to properties by name, so renaming one without the other
                // breaks constructor binding.
                Name = "TextDocument",
                ParameterType = typeof(TextDocumentItem),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };

        /// <summary>
        /// On the first read the contract is fetched through Options and cached in the field; later
        /// reads return the cached instance.
        /// </summary>
        public JsonTypeInfo<Position> Position
        {
            get => _Position ??= (JsonTypeInfo<Position>)Options.GetTypeInfo(typeof(Position));
        }

        /// <summary>
        /// Position is a value type, so it is built from a default instance and its properties are
        /// filled in one by one rather than through a constructor.
        /// </summary>
        private JsonTypeInfo<Position> Create_Position(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<Position>(options, out JsonTypeInfo<Position> jsonTypeInfo))
            {
                JsonObjectInfoValues<Position> objectInfo = new JsonObjectInfoValues<Position>
                {
                    ObjectCreator = static () => default,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => PositionPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(Position).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, types: [], modifiers: null),
                    SerializeHandler = PositionSerializeHandler,
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Both setters unbox by reference so the write lands in the boxed struct the deserializer
        /// holds; a plain cast would change a copy and discard the value.
        /// </summary>
        private static JsonPropertyInfo[] PositionPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];
            // Line and Character are plain ints with no converter or number-handling override, so
            // the options decide how they are read.
            var info0 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Position),
                Converter = null,
                Getter = static obj => ((Position)obj).Line,
                Setter = static (obj, value) => __set_Position_Line(ref Unsafe.Unbox<Position>(obj), value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Line",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Position).GetProperty("Line", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(int), types: [], modifiers: null)
            };
            // The order of entries here sets the property order in the metadata: Line first, then
            // Character.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            var info1 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Position),
                Converter = null,
                Getter = static obj => ((Position)obj).Character,
                Setter = static (obj, value) => __set_Position_Character(ref Unsafe.Unbox<Position>(obj), value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Character",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Position).GetProperty("Character", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(int), types: [], modifiers: null)
            };
            // Exactly two slots were allocated, matching the two properties filled in above.
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            return properties;
        }

        /// <summary>
        /// A struct cannot be null, so the handler always writes both numbers and has no null
        /// branch.
        /// </summary>
        private void PositionSerializeHandler(Utf8JsonWriter writer, Position value)
        {
            writer.WriteStartObject();
            writer.WriteNumber(PropName_line, value.Line);
            writer.WriteNumber(PropName_character, value.Character);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Cached in the same way as the Position accessor: resolved once through Options, then
        /// reused.
        /// </summary>
        public JsonTypeInfo<Range> Range
        {
            get => _Range ??= (JsonTypeInfo<Range>)Options.GetTypeInfo(typeof(Range));
        }

        /// <summary>
        /// Like Position, Range is built as a default struct and filled through by-reference
        /// setters, so a missing Start or End stays at a zeroed Position.
        /// </summary>
        private JsonTypeInfo<Range> Create_Range(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<Range>(options, out JsonTypeInfo<Range> jsonTypeInfo))
            {
                JsonObjectInfoValues<Range> objectInfo = new JsonObjectInfoValues<Range>
                {
                    ObjectCreator = static () => default,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => RangePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(Range).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, types: [], modifiers: null),
                    SerializeHandler = RangeSerializeHandler,
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Both entries are Position-typed, so Start and End are resolved through the Position
        /// contract when reading.
        /// </summary>
        private static JsonPropertyInfo[] RangePropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];
            var info0 = new JsonPropertyInfoValues<Position>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Range),
                Converter = null,
                Getter = static obj => ((Range)obj).Start,
                Setter = static (obj, value) => __set_Range_Start(ref Unsafe.Unbox<Range>(obj), value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Start",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Range).GetProperty("Start", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(Position), types: [], modifiers: null)
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            var info1 = new JsonPropertyInfoValues<Position>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Range),
                Converter = null,
                Getter = static obj => ((Range)obj).End,
                Setter = static (obj, value) => __set_Range_End(ref Unsafe.Unbox<Range>(obj), value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "End",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Range).GetProperty("End", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(Position), types: [], modifiers: null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            return properties;
        }

        /// <summary>
        /// Nests two Position objects by calling their handler directly, so Start (1,0) and End
        /// (1,5) become an object whose two members are each a line and character object, start
        /// before end.
        /// </summary>
        private void RangeSerializeHandler(Utf8JsonWriter writer, Range value)
        {
            writer.WriteStartObject();
            // Each property name must be written before the nested handler runs, because that
            // handler starts a value, not a member.
            writer.WritePropertyName(PropName_start);
            PositionSerializeHandler(writer, value.Start);
            writer.WritePropertyName(PropName_end);
            PositionSerializeHandler(writer, value.End);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Resolved once through Options and then served from the cached field.
        /// </summary>
        public JsonTypeInfo<RangeFormattingRequest> RangeFormattingRequest
        {
            get => _RangeFormattingRequest ??= (JsonTypeInfo<RangeFormattingRequest>)Options.GetTypeInfo(typeof(RangeFormattingRequest));
        }

        /// <summary>
        /// The request is immutable from the reader's side: all three parts are passed to one
        /// constructor once every value has been read.
        /// </summary>
        private JsonTypeInfo<RangeFormattingRequest> Create_RangeFormattingRequest(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<RangeFormattingRequest>(options, out JsonTypeInfo<RangeFormattingRequest> jsonTypeInfo))
            {
                // args positions 0 to 2 must match the constructor order DocumentIdentifier,
                // Range, FormattingOptions; the Range cast unboxes the struct read for args[1].
                JsonObjectInfoValues<RangeFormattingRequest> objectInfo = new JsonObjectInfoValues<RangeFormattingRequest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new RangeFormattingRequest((DocumentIdentifier)args[0], (Range)args[1], (FormattingOptions)args[2]),
                    PropertyMetadataInitializer = _ => RangeFormattingRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = RangeFormattingRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(RangeFormattingRequest).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, [typeof(DocumentIdentifier), typeof(Range), typeof(FormattingOptions)], modifiers: null),
                    SerializeHandler = RangeFormattingRequestSerializeHandler,
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                // As for the other types, this metadata is built only when the options supply no
                // custom converter for the request.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Marks the finished contract, whichever branch produced it, as belonging to this
            // context before returning it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
