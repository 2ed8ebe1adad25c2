#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable IL2026 // Suppress IL2026 with a or without a [RequiresUnreferencedCode] caller. Made by design for data model.
#pragma warning disable IL2050 // Suppress IL2050 with a or without a [RequiresUnreferencedCode] caller. Made by design for data model.
#pragma warning disable IL2072 // Suppress IL2072 with a or without a [RequiresUnreferencedCode] caller (https://github.com/dotnet/runtime/issues/110953).
#pragma warning disable IL3050 // Suppress IL3050 with a or without a [RequiresDynamicCode] caller (https://github.com/dotnet/runtime/issues/110953).
#nullable enable annotations
using System;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace BraneNia.Environments
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraneNia.Environments.ExplorerTableMetadata))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "9.0.11.2809")]
    internal sealed class ExplorerMetadataJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private JsonTypeInfo<bool>? _Boolean;
        private JsonTypeInfo<bool?>? _NullableBoolean;
        private JsonTypeInfo<DateTime>? _DateTime;
        private JsonTypeInfo<DateTime?>? _NullableDateTime;
        private JsonTypeInfo<global::BraneNia.Environments.ExplorerColumn>? _ExplorerColumn;
        private JsonTypeInfo<global::BraneNia.Environments.ExplorerColumn[]>? _ExplorerColumnArray;
        private JsonTypeInfo<global::BraneNia.Environments.ExplorerKey>? _ExplorerKey;
        private JsonTypeInfo<global::BraneNia.Environments.ExplorerKey[]>? _ExplorerKeyArray;
        private JsonTypeInfo<global::BraneNia.Environments.ExplorerRelation>? _ExplorerRelation;
        private JsonTypeInfo<global::BraneNia.Environments.ExplorerRelation[]>? _ExplorerRelationArray;
        private JsonTypeInfo<global::BraneNia.Environments.ExplorerRelationKind>? _ExplorerRelationKind;
        private JsonTypeInfo<global::BraneNia.Environments.ExplorerTableMetadata>? _ExplorerTableMetadata;
        private JsonTypeInfo<string>? _String;
        private JsonTypeInfo<string[]>? _StringArray;

        private static readonly global::System.Text.Json.JsonSerializerOptions s_defaultOptions = new()
        {
            DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            PropertyNamingPolicy = global::System.Text.Json.JsonNamingPolicy.CamelCase,
        };

        /// <summary>
        /// The default <see cref="global::BraneNia.Environments.ExplorerMetadataJson"/> instance.
        /// </summary>
        public static global::BraneNia.Environments.ExplorerMetadataJson Default { get; } = new global::BraneNia.Environments.ExplorerMetadataJson(new global::System.Text.Json.JsonSerializerOptions(s_defaultOptions));

        /// <summary>
        /// The source-generated options associated with this context.
        /// </summary>
        protected override global::System.Text.Json.JsonSerializerOptions? GeneratedSerializerOptions { get; } = s_defaultOptions;

        private static readonly global::System.Text.Json.JsonEncodedText PropName_logicalName = global::System.Text.Json.JsonEncodedText.Encode("logicalName");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_schemaName = global::System.Text.Json.JsonEncodedText.Encode("schemaName");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_displayName = global::System.Text.Json.JsonEncodedText.Encode("displayName");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_description = global::System.Text.Json.JsonEncodedText.Encode("description");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_columnType = global::System.Text.Json.JsonEncodedText.Encode("columnType");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_isPrimaryId = global::System.Text.Json.JsonEncodedText.Encode("isPrimaryId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_isPrimaryName = global::System.Text.Json.JsonEncodedText.Encode("isPrimaryName");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_isCustom = global::System.Text.Json.JsonEncodedText.Encode("isCustom");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_modifiedOn = global::System.Text.Json.JsonEncodedText.Encode("modifiedOn");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_keyAttributes = global::System.Text.Json.JsonEncodedText.Encode("keyAttributes");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_kind = global::System.Text.Json.JsonEncodedText.Encode("kind");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_referencedEntity = global::System.Text.Json.JsonEncodedText.Encode("referencedEntity");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_referencedAttribute = global::System.Text.Json.JsonEncodedText.Encode("referencedAttribute");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_referencingEntity = global::System.Text.Json.JsonEncodedText.Encode("referencingEntity");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_referencingAttribute = global::System.Text.Json.JsonEncodedText.Encode("referencingAttribute");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_intersectEntityName = global::System.Text.Json.JsonEncodedText.Encode("intersectEntityName");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_columns = global::System.Text.Json.JsonEncodedText.Encode("columns");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_relations = global::System.Text.Json.JsonEncodedText.Encode("relations");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_keys = global::System.Text.Json.JsonEncodedText.Encode("keys");

        /// <summary>
        /// Creates a new instance of <see cref="global::BraneNia.Environments.ExplorerMetadataJson"/> using the default <see cref="global::System.Text.Json.JsonSerializerOptions"/>.
        /// </summary>
        public ExplorerMetadataJson() : base(null)
        {
        }

        /// <summary>
        /// Creates a new instance of <see cref="global::BraneNia.Environments.ExplorerMetadataJson"/> using a custom <see cref="global::System.Text.Json.JsonSerializerOptions"/>.
        /// </summary>
        public ExplorerMetadataJson(global::System.Text.Json.JsonSerializerOptions? options) : base(options)
        {
        }

        /// <summary>
        /// The <see cref="JsonTypeInfo"/> for <see cref="bool"/>.
        /// </summary>
        public JsonTypeInfo<bool> Boolean => _Boolean ??= (JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));

        private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The <see cref="JsonTypeInfo"/> for <see cref="bool?"/>.
        /// </summary>
        public JsonTypeInfo<bool?> NullableBoolean => _NullableBoolean ??= (JsonTypeInfo<bool?>)Options.GetTypeInfo(typeof(bool?));

        private JsonTypeInfo<bool?> Create_NullableBoolean(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool?>(options, out JsonTypeInfo<bool?> jsonTypeInfo))
            {
                JsonConverter<bool?> converter = JsonMetadataServices.GetNullableConverter<bool>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The <see cref="JsonTypeInfo"/> for <see cref="DateTime"/>.
        /// </summary>
        public JsonTypeInfo<DateTime> DateTime => _DateTime ??= (JsonTypeInfo<DateTime>)Options.GetTypeInfo(typeof(DateTime));

        private JsonTypeInfo<DateTime> Create_DateTime(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<DateTime>(options, out JsonTypeInfo<DateTime> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<DateTime>(options, JsonMetadataServices.DateTimeConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The <see cref="JsonTypeInfo"/> for <see cref="DateTime?"/>.
        /// </summary>
        public JsonTypeInfo<DateTime?> NullableDateTime => _NullableDateTime ??= (JsonTypeInfo<DateTime?>)Options.GetTypeInfo(typeof(DateTime?));

        private JsonTypeInfo<DateTime?> Create_NullableDateTime(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<DateTime?>(options, out JsonTypeInfo<DateTime?> jsonTypeInfo))
            {
                JsonConverter<DateTime?> converter = JsonMetadataServices.GetNullableConverter<DateTime>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<DateTime?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The <see cref="JsonTypeInfo"/> for <see cref="global::BraneNia.Environments.ExplorerColumn"/>.
        /// </summary>
        public JsonTypeInfo<global::BraneNia.Environments.ExplorerColumn> ExplorerColumn => _ExplorerColumn ??= (JsonTypeInfo<global::BraneNia.Environments.ExplorerColumn>)Options.GetTypeInfo(typeof(global::BraneNia.Environments.ExplorerColumn));

        private JsonTypeInfo<global::BraneNia.Environments.ExplorerColumn> Create_ExplorerColumn(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BraneNia.Environments.ExplorerColumn>(options, out JsonTypeInfo<global::BraneNia.Environments.ExplorerColumn> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::BraneNia.Environments.ExplorerColumn>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::BraneNia.Environments.ExplorerColumn((string?)args[0], (string?)args[1], (string)args[2], (string)args[3], (string)args[4], (bool?)args[5], (bool?)args[6], (bool?)args[7], (DateTime?)args[8]),
                    PropertyMetadataInitializer = _ => ExplorerColumnPropInit(options),
                    ConstructorParameterMetadataInitializer = ExplorerColumnCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerColumn).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, [typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(bool?), typeof(bool?), typeof(bool?), typeof(DateTime?)], modifiers: null),
                    SerializeHandler = ExplorerColumnSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::BraneNia.Environments.ExplorerColumn>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] ExplorerColumnPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[9];

            var info0 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerColumn),
                Converter = null,
                Getter = static obj => ((global::BraneNia.Environments.ExplorerColumn)obj).LogicalName,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "LogicalName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerColumn).GetProperty("LogicalName", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerColumn),
                Converter = null,
                Getter = static obj => ((global::BraneNia.Environments.ExplorerColumn)obj).SchemaName,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SchemaName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerColumn).GetProperty("SchemaName", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerColumn),
                Converter = null,
                Getter = static obj => ((global::BraneNia.Environments.ExplorerColumn)obj).DisplayName,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "DisplayName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerColumn).GetProperty("DisplayName", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            var property2 = JsonMetadataServices.CreatePropertyInfo(options, info2);
            property2.IsGetNullable = false;
            property2.IsSetNullable = false;
            properties[2] = property2;

            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerColumn),
                Converter = null,
                Getter = static obj => ((global::BraneNia.Environments.ExplorerColumn)obj).Description,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Description",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerColumn).GetProperty("Description", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            var property3 = JsonMetadataServices.CreatePropertyInfo(options, info3);
            property3.IsGetNullable = false;
            property3.IsSetNullable = false;
            properties[3] = property3;

            var info4 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerColumn),
                Converter = null,
                Getter = static obj => ((global::BraneNia.Environments.ExplorerColumn)obj).ColumnType,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ColumnType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerColumn).GetProperty("ColumnType", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            var property4 = JsonMetadataServices.CreatePropertyInfo(options, info4);
            property4.IsGetNullable = false;
            property4.IsSetNullable = false;
            properties[4] = property4;

            var info5 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerColumn),
                Converter = null,
                Getter = static obj => ((global::BraneNia.Environments.ExplorerColumn)obj).IsPrimaryId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IsPrimaryId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerColumn).GetProperty("IsPrimaryId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            var info6 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerColumn),
                Converter = null,
                Getter = static obj => ((global::BraneNia.Environments.ExplorerColumn)obj).IsPrimaryName,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IsPrimaryName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerColumn).GetProperty("IsPrimaryName", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);

            var info7 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerColumn),
                Converter = null,
                Getter = static obj => ((global::BraneNia.Environments.ExplorerColumn)obj).IsCustom,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IsCustom",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerColumn).GetProperty("IsCustom", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);

            var info8 = new JsonPropertyInfoValues<DateTime?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerColumn),
                Converter = null,
                Getter = static obj => ((global::BraneNia.Environments.ExplorerColumn)obj).ModifiedOn,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ModifiedOn",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerColumn).GetProperty("ModifiedOn", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(DateTime?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[8] = JsonMetadataServices.CreatePropertyInfo(options, info8);

            return properties;
        }

        private void ExplorerColumnSerializeHandler(Utf8JsonWriter writer, global::BraneNia.Environments.ExplorerColumn? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            string? logicalName = value.LogicalName;
            if (logicalName != null)
            {
                writer.WriteString(PropName_logicalName, logicalName);
            }
            string? schemaName = value.SchemaName;
            if (schemaName != null)
            {
                writer.WriteString(PropName_schemaName, schemaName);
            }
            string? displayName = value.DisplayName;
            if (displayName != null)
            {
                writer.WriteString(PropName_displayName, displayName);
            }
            string? description = value.Description;
            if (description != null)
            {
                writer.WriteString(PropName_description, description);
            }
            string? columnType = value.ColumnType;
            if (columnType != null)
            {
                writer.WriteString(PropName_columnType, columnType);
            }
            if (value.IsPrimaryId is {} isPrimaryId)
            {
                writer.WritePropertyName(PropName_isPrimaryId);
                JsonSerializer.Serialize(writer, isPrimaryId, this.NullableBoolean);
            }
            if (value.IsPrimaryName is {} isPrimaryName)
            {
                writer.WritePropertyName(PropName_isPrimaryName);
                JsonSerializer.Serialize(writer, isPrimaryName, this.NullableBoolean);
            }
            if (value.IsCustom is {} isCustom)
            {
                writer.WritePropertyName(PropName_isCustom);
                JsonSerializer.Serialize(writer, isCustom, this.NullableBoolean);
            }
            if (value.ModifiedOn is {} modifiedOn)
            {
                writer.WritePropertyName(PropName_modifiedOn);
                JsonSerializer.Serialize(writer, modifiedOn, this.NullableDateTime);
            }

            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] ExplorerColumnCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "LogicalName",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default(string?),
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "SchemaName",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default(string?),
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "DisplayName",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = default(string),
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Description",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = default(string),
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "ColumnType",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = default(string),
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "IsPrimaryId",
                ParameterType = typeof(bool?),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = default(bool?),
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "IsPrimaryName",
                ParameterType = typeof(bool?),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = default(bool?),
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "IsCustom",
                ParameterType = typeof(bool?),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = default(bool?),
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "ModifiedOn",
                ParameterType = typeof(DateTime?),
                Position = 8,
                HasDefaultValue = false,
                DefaultValue = default(DateTime?),
                IsNullable = true
            }
        };

        /// <summary>
        /// The <see cref="JsonTypeInfo"/> for <see cref="global::BraneNia.Environments.ExplorerColumn[]"/>.
        /// </summary>
        public JsonTypeInfo<global::BraneNia.Environments.ExplorerColumn[]> ExplorerColumnArray => _ExplorerColumnArray ??= (JsonTypeInfo<global::BraneNia.Environments.ExplorerColumn[]>)Options.GetTypeInfo(typeof(global::BraneNia.Environments.ExplorerColumn[]));

        private JsonTypeInfo<global::BraneNia.Environments.ExplorerColumn[]> Create_ExplorerColumnArray(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BraneNia.Environments.ExplorerColumn[]>(options, out JsonTypeInfo<global::BraneNia.Environments.ExplorerColumn[]> jsonTypeInfo))
            {
                var collectionInfo = new JsonCollectionInfoValues<global::BraneNia.Environments.ExplorerColumn[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = ExplorerColumnArraySerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<global::BraneNia.Environments.ExplorerColumn>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void ExplorerColumnArraySerializeHandler(Utf8JsonWriter writer, global::BraneNia.Environments.ExplorerColumn[]? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Length; i++)
            {
                ExplorerColumnSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// The <see cref="JsonTypeInfo"/> for <see cref="global::BraneNia.Environments.ExplorerKey"/>.
        /// </summary>
        public JsonTypeInfo<global::BraneNia.Environments.ExplorerKey> ExplorerKey => _ExplorerKey ??= (JsonTypeInfo<global::BraneNia.Environments.ExplorerKey>)Options.GetTypeInfo(typeof(global::BraneNia.Environments.ExplorerKey));

        private JsonTypeInfo<global::BraneNia.Environments.ExplorerKey> Create_ExplorerKey(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BraneNia.Environments.ExplorerKey>(options, out JsonTypeInfo<global::BraneNia.Environments.ExplorerKey> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::BraneNia.Environments.ExplorerKey>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::BraneNia.Environments.ExplorerKey((string?)args[0], (string?)args[1], (string)args[2], (string[]?)args[3]),
                    PropertyMetadataInitializer = _ => ExplorerKeyPropInit(options),
                    ConstructorParameterMetadataInitializer = ExplorerKeyCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerKey).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, [typeof(string), typeof(string), typeof(string), typeof(string[])], modifiers: null),
                    SerializeHandler = ExplorerKeySerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::BraneNia.Environments.ExplorerKey>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] ExplorerKeyPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[4];

            var info0 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerKey),
                Converter = null,
                Getter = static obj => ((global::BraneNia.Environments.ExplorerKey)obj).LogicalName,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "LogicalName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerKey).GetProperty("LogicalName", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerKey),
                Converter = null,
                Getter = static obj => ((global::BraneNia.Environments.ExplorerKey)obj).SchemaName,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SchemaName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerKey).GetProperty("SchemaName", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerKey),
                Converter = null,
                Getter = static obj => ((global::BraneNia.Environments.ExplorerKey)obj).DisplayName,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "DisplayName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerKey).GetProperty("DisplayName", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            var property2 = JsonMetadataServices.CreatePropertyInfo(options, info2);
            property2.IsGetNullable = false;
            property2.IsSetNullable = false;
            properties[2] = property2;

            var info3 = new JsonPropertyInfoValues<string?[]?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerKey),
                Converter = null,
                Getter = static obj => ((global::BraneNia.Environments.ExplorerKey)obj).KeyAttributes,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "KeyAttributes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerKey).GetProperty("KeyAttributes", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string[]), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            return properties;
        }

        private void ExplorerKeySerializeHandler(Utf8JsonWriter writer, global::BraneNia.Environments.ExplorerKey? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            string? logicalName = value.LogicalName;
            if (logicalName != null)
            {
                writer.WriteString(PropName_logicalName, logicalName);
            }
            string? schemaName = value.SchemaName;
            if (schemaName != null)
            {
                writer.WriteString(PropName_schemaName, schemaName);
            }
            string? displayName = value.DisplayName;
            if (displayName != null)
            {
                writer.WriteString(PropName_displayName, displayName);
            }
            string?[]? keyAttributes = value.KeyAttributes;
            if (keyAttributes != null)
            {
                writer.WritePropertyName(PropName_keyAttributes);
                StringArraySerializeHandler(writer, keyAttributes);
            }

            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] ExplorerKeyCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "LogicalName",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default(string?),
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "SchemaName",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default(string?),
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "DisplayName",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = default(string),
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "KeyAttributes",
                ParameterType = typeof(string[]),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = default(string?[]?),
                IsNullable = true
            }
        };

        /// <summary>
        /// The <see cref="JsonTypeInfo"/> for <see cref="global::BraneNia.Environments.ExplorerKey[]"/>.
        /// </summary>
        public JsonTypeInfo<global::BraneNia.Environments.ExplorerKey[]> ExplorerKeyArray => _ExplorerKeyArray ??= (JsonTypeInfo<global::BraneNia.Environments.ExplorerKey[]>)Options.GetTypeInfo(typeof(global::BraneNia.Environments.ExplorerKey[]));

        private JsonTypeInfo<global::BraneNia.Environments.ExplorerKey[]> Create_ExplorerKeyArray(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BraneNia.Environments.ExplorerKey[]>(options, out JsonTypeInfo<global::BraneNia.Environments.ExplorerKey[]> jsonTypeInfo))
            {
                var collectionInfo = new JsonCollectionInfoValues<global::BraneNia.Environments.ExplorerKey[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = ExplorerKeyArraySerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<global::BraneNia.Environments.ExplorerKey>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void ExplorerKeyArraySerializeHandler(Utf8JsonWriter writer, global::BraneNia.Environments.ExplorerKey[]? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Length; i++)
            {
                ExplorerKeySerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// The <see cref="JsonTypeInfo"/> for <see cref="global::BraneNia.Environments.ExplorerRelation"/>.
        /// </summary>
        public JsonTypeInfo<global::BraneNia.Environments.ExplorerRelation> ExplorerRelation => _ExplorerRelation ??= (JsonTypeInfo<global::BraneNia.Environments.ExplorerRelation>)Options.GetTypeInfo(typeof(global::BraneNia.Environments.ExplorerRelation));

        private JsonTypeInfo<global::BraneNia.Environments.ExplorerRelation> Create_ExplorerRelation(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BraneNia.Environments.ExplorerRelation>(options, out JsonTypeInfo<global::BraneNia.Environments.ExplorerRelation> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::BraneNia.Environments.ExplorerRelation>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::BraneNia.Environments.ExplorerRelation((global::BraneNia.Environments.ExplorerRelationKind)args[0], (string?)args[1], (string?)args[2], (string?)args[3], (string?)args[4], (string?)args[5], (string?)args[6]),
                    PropertyMetadataInitializer = _ => ExplorerRelationPropInit(options),
                    ConstructorParameterMetadataInitializer = ExplorerRelationCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerRelation).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, [typeof(global::BraneNia.Environments.ExplorerRelationKind), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string)], modifiers: null),
                    SerializeHandler = ExplorerRelationSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::BraneNia.Environments.ExplorerRelation>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] ExplorerRelationPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[7];

            var info0 = new JsonPropertyInfoValues<global::BraneNia.Environments.ExplorerRelationKind>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerRelation),
                Converter = null,
                Getter = static obj => ((global::BraneNia.Environments.ExplorerRelation)obj).Kind,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerRelation).GetProperty("Kind", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::BraneNia.Environments.ExplorerRelationKind), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerRelation),
                Converter = null,
                Getter = static obj => ((global::BraneNia.Environments.ExplorerRelation)obj).SchemaName,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SchemaName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerRelation).GetProperty("SchemaName", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerRelation),
                Converter = null,
                Getter = static obj => ((global::BraneNia.Environments.ExplorerRelation)obj).ReferencedEntity,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ReferencedEntity",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerRelation).GetProperty("ReferencedEntity", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerRelation),
                Converter = null,
                Getter = static obj => ((global::BraneNia.Environments.ExplorerRelation)obj).ReferencedAttribute,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ReferencedAttribute",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerRelation).GetProperty("ReferencedAttribute", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerRelation),
                Converter = null,
                Getter = static obj => ((global::BraneNia.Environments.ExplorerRelation)obj).ReferencingEntity,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ReferencingEntity",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerRelation).GetProperty("ReferencingEntity", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerRelation),
                Converter = null,
                Getter = static obj => ((global::BraneNia.Environments.ExplorerRelation)obj).ReferencingAttribute,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ReferencingAttribute",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerRelation).GetProperty("ReferencingAttribute", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            var info6 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerRelation),
                Converter = null,
                Getter = static obj => ((global::BraneNia.Environments.ExplorerRelation)obj).IntersectEntityName,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IntersectEntityName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerRelation).GetProperty("IntersectEntityName", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);

            return properties;
        }

        private void ExplorerRelationSerializeHandler(Utf8JsonWriter writer, global::BraneNia.Environments.ExplorerRelation? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WritePropertyName(PropName_kind);
            JsonSerializer.Serialize(writer, value.Kind, this.ExplorerRelationKind);
            string? schemaName = value.SchemaName;
            if (schemaName != null)
            {
                writer.WriteString(PropName_schemaName, schemaName);
            }
            string? referencedEntity = value.ReferencedEntity;
            if (referencedEntity != null)
            {
                writer.WriteString(PropName_referencedEntity, referencedEntity);
            }
            string? referencedAttribute = value.ReferencedAttribute;
            if (referencedAttribute != null)
            {
                writer.WriteString(PropName_referencedAttribute, referencedAttribute);
            }
            string? referencingEntity = value.ReferencingEntity;
            if (referencingEntity != null)
            {
                writer.WriteString(PropName_referencingEntity, referencingEntity);
            }
            string? referencingAttribute = value.ReferencingAttribute;
            if (referencingAttribute != null)
            {
                writer.WriteString(PropName_referencingAttribute, referencingAttribute);
            }
            string? intersectEntityName = value.IntersectEntityName;
            if (intersectEntityName != null)
            {
                writer.WriteString(PropName_intersectEntityName, intersectEntityName);
            }

            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] ExplorerRelationCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Kind",
                ParameterType = typeof(global::BraneNia.Environments.ExplorerRelationKind),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default(global::BraneNia.Environments.ExplorerRelationKind),
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "SchemaName",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default(string?),
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "ReferencedEntity",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = default(string?),
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "ReferencedAttribute",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = default(string?),
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "ReferencingEntity",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = default(string?),
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "ReferencingAttribute",
                ParameterType = typeof(string),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = default(string?),
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "IntersectEntityName",
                ParameterType = typeof(string),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = default(string?),
                IsNullable = true
            }
        };

        /// <summary>
        /// The <see cref="JsonTypeInfo"/> for <see cref="global::BraneNia.Environments.ExplorerRelation[]"/>.
        /// </summary>
        public JsonTypeInfo<global::BraneNia.Environments.ExplorerRelation[]> ExplorerRelationArray => _ExplorerRelationArray ??= (JsonTypeInfo<global::BraneNia.Environments.ExplorerRelation[]>)Options.GetTypeInfo(typeof(global::BraneNia.Environments.ExplorerRelation[]));

        private JsonTypeInfo<global::BraneNia.Environments.ExplorerRelation[]> Create_ExplorerRelationArray(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BraneNia.Environments.ExplorerRelation[]>(options, out JsonTypeInfo<global::BraneNia.Environments.ExplorerRelation[]> jsonTypeInfo))
            {
                var collectionInfo = new JsonCollectionInfoValues<global::BraneNia.Environments.ExplorerRelation[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = ExplorerRelationArraySerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<global::BraneNia.Environments.ExplorerRelation>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void ExplorerRelationArraySerializeHandler(Utf8JsonWriter writer, global::BraneNia.Environments.ExplorerRelation[]? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Length; i++)
            {
                ExplorerRelationSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// The <see cref="JsonTypeInfo"/> for <see cref="global::BraneNia.Environments.ExplorerRelationKind"/>.
        /// </summary>
        public JsonTypeInfo<global::BraneNia.Environments.ExplorerRelationKind> ExplorerRelationKind => _ExplorerRelationKind ??= (JsonTypeInfo<global::BraneNia.Environments.ExplorerRelationKind>)Options.GetTypeInfo(typeof(global::BraneNia.Environments.ExplorerRelationKind));

        private JsonTypeInfo<global::BraneNia.Environments.ExplorerRelationKind> Create_ExplorerRelationKind(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BraneNia.Environments.ExplorerRelationKind>(options, out JsonTypeInfo<global::BraneNia.Environments.ExplorerRelationKind> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::BraneNia.Environments.ExplorerRelationKind>(options, JsonMetadataServices.GetEnumConverter<global::BraneNia.Environments.ExplorerRelationKind>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The <see cref="JsonTypeInfo"/> for <see cref="global::BraneNia.Environments.ExplorerTableMetadata"/>.
        /// </summary>
        public JsonTypeInfo<global::BraneNia.Environments.ExplorerTableMetadata> ExplorerTableMetadata => _ExplorerTableMetadata ??= (JsonTypeInfo<global::BraneNia.Environments.ExplorerTableMetadata>)Options.GetTypeInfo(typeof(global::BraneNia.Environments.ExplorerTableMetadata));

        private JsonTypeInfo<global::BraneNia.Environments.ExplorerTableMetadata> Create_ExplorerTableMetadata(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BraneNia.Environments.ExplorerTableMetadata>(options, out JsonTypeInfo<global::BraneNia.Environments.ExplorerTableMetadata> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::BraneNia.Environments.ExplorerTableMetadata>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::BraneNia.Environments.ExplorerTableMetadata((global::BraneNia.Environments.ExplorerColumn[])args[0], (global::BraneNia.Environments.ExplorerRelation[])args[1], (global::BraneNia.Environments.ExplorerKey[])args[2]),
                    PropertyMetadataInitializer = _ => ExplorerTableMetadataPropInit(options),
                    ConstructorParameterMetadataInitializer = ExplorerTableMetadataCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerTableMetadata).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, [typeof(global::BraneNia.Environments.ExplorerColumn[]), typeof(global::BraneNia.Environments.ExplorerRelation[]), typeof(global::BraneNia.Environments.ExplorerKey[])], modifiers: null),
                    SerializeHandler = ExplorerTableMetadataSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::BraneNia.Environments.ExplorerTableMetadata>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] ExplorerTableMetadataPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[3];

            var info0 = new JsonPropertyInfoValues<global::BraneNia.Environments.ExplorerColumn[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerTableMetadata),
                Converter = null,
                Getter = static obj => ((global::BraneNia.Environments.ExplorerTableMetadata)obj).Columns,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Columns",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerTableMetadata).GetProperty("Columns", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::BraneNia.Environments.ExplorerColumn[]), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            var property0 = JsonMetadataServices.CreatePropertyInfo(options, info0);
            property0.IsGetNullable = false;
            property0.IsSetNullable = false;
            properties[0] = property0;

            var info1 = new JsonPropertyInfoValues<global::BraneNia.Environments.ExplorerRelation[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerTableMetadata),
                Converter = null,
                Getter = static obj => ((global::BraneNia.Environments.ExplorerTableMetadata)obj).Relations,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Relations",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerTableMetadata).GetProperty("Relations", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::BraneNia.Environments.ExplorerRelation[]), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            var property1 = JsonMetadataServices.CreatePropertyInfo(options, info1);
            property1.IsGetNullable = false;
            property1.IsSetNullable = false;
            properties[1] = property1;

            var info2 = new JsonPropertyInfoValues<global::BraneNia.Environments.ExplorerKey[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerTableMetadata),
                Converter = null,
                Getter = static obj => ((global::BraneNia.Environments.ExplorerTableMetadata)obj).Keys,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Keys",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerTableMetadata).GetProperty("Keys", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::BraneNia.Environments.ExplorerKey[]), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            var property2 = JsonMetadataServices.CreatePropertyInfo(options, info2);
            property2.IsGetNullable = false;
            property2.IsSetNullable = false;
            properties[2] = property2;

            return properties;
        }

        private void ExplorerTableMetadataSerializeHandler(Utf8JsonWriter writer, global::BraneNia.Environments.ExplorerTableMetadata? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            global::BraneNia.Environments.ExplorerColumn[]? columns = value.Columns;
            if (columns != null)
            {
                writer.WritePropertyName(PropName_columns);
                ExplorerColumnArraySerializeHandler(writer, columns);
            }
            global::BraneNia.Environments.ExplorerRelation[]? relations = value.Relations;
            if (relations != null)
            {
                writer.WritePropertyName(PropName_relations);
                ExplorerRelationArraySerializeHandler(writer, relations);
            }
            global::BraneNia.Environments.ExplorerKey[]? keys = value.Keys;
            if (keys != null)
            {
                writer.WritePropertyName(PropName_keys);
                ExplorerKeyArraySerializeHandler(writer, keys);
            }

            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] ExplorerTableMetadataCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Columns",
                ParameterType = typeof(global::BraneNia.Environments.ExplorerColumn[]),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default(global::BraneNia.Environments.ExplorerColumn[]),
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Relations",
                ParameterType = typeof(global::BraneNia.Environments.ExplorerRelation[]),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default(global::BraneNia.Environments.ExplorerRelation[]),
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Keys",
                ParameterType = typeof(global::BraneNia.Environments.ExplorerKey[]),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = default(global::BraneNia.Environments.ExplorerKey[]),
                IsNullable = false
            }
        };

        /// <summary>
        /// The <see cref="JsonTypeInfo"/> for <see cref="string"/>.
        /// </summary>
        public JsonTypeInfo<string> String => _String ??= (JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));

        private JsonTypeInfo<string> Create_String(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out JsonTypeInfo<string> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string>(options, JsonMetadataServices.StringConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The <see cref="JsonTypeInfo"/> for <see cref="string[]"/>.
        /// </summary>
        public JsonTypeInfo<string[]> StringArray => _StringArray ??= (JsonTypeInfo<string[]>)Options.GetTypeInfo(typeof(string[]));

        private JsonTypeInfo<string[]> Create_StringArray(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string[]>(options, out JsonTypeInfo<string[]> jsonTypeInfo))
            {
                var collectionInfo = new JsonCollectionInfoValues<string[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = StringArraySerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<string>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void StringArraySerializeHandler(Utf8JsonWriter writer, string[]? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Length; i++)
            {
                writer.WriteStringValue(value[i]);
            }

            writer.WriteEndArray();
        }

        private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags = global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic;

        /// <inheritdoc/>
        public override JsonTypeInfo? GetTypeInfo(Type type)
        {
            Options.TryGetTypeInfo(type, out JsonTypeInfo? typeInfo);
            return typeInfo;
        }

        JsonTypeInfo? IJsonTypeInfoResolver.GetTypeInfo(Type type, JsonSerializerOptions options)
        {
            if ((type == typeof(bool)))
            {
                return Create_Boolean(options);
            }
            if ((type == typeof(bool?)))
            {
                return Create_NullableBoolean(options);
            }
            if ((type == typeof(DateTime)))
            {
                return Create_DateTime(options);
            }
            if ((type == typeof(DateTime?)))
            {
                return Create_NullableDateTime(options);
            }
            if ((type == typeof(global::BraneNia.Environments.ExplorerColumn)))
            {
                return Create_ExplorerColumn(options);
            }
            if ((type == typeof(global::BraneNia.Environments.ExplorerColumn[])))
            {
                return Create_ExplorerColumnArray(options);
            }
            if ((type == typeof(global::BraneNia.Environments.ExplorerKey)))
            {
                return Create_ExplorerKey(options);
            }
            if ((type == typeof(global::BraneNia.Environments.ExplorerKey[])))
            {
                return Create_ExplorerKeyArray(options);
            }
            if ((type == typeof(global::BraneNia.Environments.ExplorerRelation)))
            {
                return Create_ExplorerRelation(options);
            }
            if ((type == typeof(global::BraneNia.Environments.ExplorerRelation[])))
            {
                return Create_ExplorerRelationArray(options);
            }
            if ((type == typeof(global::BraneNia.Environments.ExplorerRelationKind)))
            {
                return Create_ExplorerRelationKind(options);
            }
            if ((type == typeof(global::BraneNia.Environments.ExplorerTableMetadata)))
            {
                return Create_ExplorerTableMetadata(options);
            }
            if ((type == typeof(string)))
            {
                return Create_String(options);
            }
            if ((type == typeof(string[])))
            {
                return Create_StringArray(options);
            }
            return null;
        }

        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            jsonTypeInfo = null;
            return false;
        }

        private static JsonConverter? GetRuntimeConverterForType(Type type, JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                JsonConverter? converter = options.Converters[i];
                if (converter?.CanConvert(type) == true)
                {
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }

            return null;
        }

        private static JsonConverter ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new InvalidOperationException($"The converter '{converter.GetType()}' is not compatible with the type '{type}'.");
            }

            if (converter is JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options);
                if (converter is null || converter is JsonConverterFactory)
                {
                    throw new InvalidOperationException($"The converter '{factory.GetType()}' cannot return null or a JsonConverterFactory instance.");
                }
            }

            return converter;
        }
    }
}
