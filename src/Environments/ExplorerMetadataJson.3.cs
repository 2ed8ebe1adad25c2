/*
 * Describes ExplorerColumn, arrays of ExplorerColumn and ExplorerForm to System.Text.Json from
 * inside a JsonSerializerContext, so the serializer works from these descriptors instead of
 * reflecting over the types. ExplorerColumnPropInit gives the serializer a getter for each of the
 * nine column properties, but every setter throws, so reading JSON can fill a column only through
 * its constructor; ExplorerColumnCtorParamInit describes that constructor's parameters by
 * position. ExplorerColumnSerializeHandler writes a column straight to a Utf8JsonWriter and leaves
 * out null members, and the array handler calls it once per element. The Create_ methods first ask
 * TryGetTypeInfoForRuntimeCustomConverter for type info and build the default metadata only when
 * it supplies none.
 */
#nullable disable annotations
#nullable disable warnings
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CS1591 // Missing XML comment warnings

namespace BraneNia.Environments
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    internal sealed partial class ExplorerMetadataJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns the nine property descriptors in a fixed order, so that index 0 is LogicalName
        /// and index 8 is ModifiedOn. The nullability changes further down use the indexes 2, 3 and
        /// 4, so inserting or reordering a block means those indexes must move with it.
        /// </summary>
        private static JsonPropertyInfo[] ExplorerColumnPropInit(JsonSerializerOptions options)
        {
            // The size must equal the number of info blocks filled below; adding a tenth property
            // without raising it throws IndexOutOfRangeException on the first call.
            var properties = new JsonPropertyInfo[9];

            // The getter casts the boxed object to ExplorerColumn and reads the property. The
            // setter always throws InvalidOperationException, so JSON input reaches this member
            // only through the matching constructor parameter. JsonPropertyName is null, so
            // PropertyName gives the JSON name, after any naming policy set in the options.
            // AttributeProviderFactory looks up the property by reflection only when attributes
            // are asked for.
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerColumn),
                Converter = null,
                Getter = static obj => ((global::BraneNia.Environments.ExplorerColumn)obj).LogicalName,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LogicalName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerColumn).GetProperty("LogicalName", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            // CreatePropertyInfo binds the descriptor to these options. No converter is given, so
            // the options choose the string converter.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerColumn),
                Converter = null,
                Getter = static obj => ((global::BraneNia.Environments.ExplorerColumn)obj).SchemaName,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SchemaName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerColumn).GetProperty("SchemaName", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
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
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DisplayName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerColumn).GetProperty("DisplayName", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            // Marks DisplayName as not nullable on both read and write. When the options turn on
            // RespectNullableAnnotations, a null value here raises JsonException; otherwise these
            // flags have no effect. LogicalName and SchemaName keep the default and accept null.
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerColumn),
                Converter = null,
                Getter = static obj => ((global::BraneNia.Environments.ExplorerColumn)obj).Description,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Description",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerColumn).GetProperty("Description", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            // Description gets the same non-null rule as DisplayName, and it matches IsNullable =
            // false on constructor parameter 3.
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            var info4 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerColumn),
                Converter = null,
                Getter = static obj => ((global::BraneNia.Environments.ExplorerColumn)obj).ColumnType,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ColumnType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerColumn).GetProperty("ColumnType", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            // ColumnType is the third and last of the non-null strings, which keeps indexes 2 to 4
            // in line with constructor positions 2 to 4.
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            // The three flags are bool?, so JSON null or a missing member leaves them null, which
            // is a separate state from false. They keep the default nullability, so null passes on
            // both read and write.
            var info5 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerColumn),
                Converter = null,
                Getter = static obj => ((global::BraneNia.Environments.ExplorerColumn)obj).IsPrimaryId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsPrimaryId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerColumn).GetProperty("IsPrimaryId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(bool?), Array.Empty<Type>(), null),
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
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsPrimaryName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerColumn).GetProperty("IsPrimaryName", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(bool?), Array.Empty<Type>(), null),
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
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsCustom",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerColumn).GetProperty("IsCustom", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(bool?), Array.Empty<Type>(), null),
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);

            // ModifiedOn is a DateTime?. With no converter set, the options' DateTime handling
            // applies, which is ISO 8601 text by default.
            var info8 = new JsonPropertyInfoValues<DateTime?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerColumn),
                Converter = null,
                Getter = static obj => ((global::BraneNia.Environments.ExplorerColumn)obj).ModifiedOn,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ModifiedOn",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerColumn).GetProperty("ModifiedOn", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTime?), Array.Empty<Type>(), null),
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo(options, info8);

            return properties;
        }

        /// <summary>
        /// Writes one column directly, without going through the property metadata. Each member is
        /// read once into a local, and only non-null values are written. For example, a column with
        /// LogicalName "account" and every other member null comes out as an object with a single
        /// member. The property names come from the PropName_ fields of this class.
        /// </summary>
        private void ExplorerColumnSerializeHandler(Utf8JsonWriter writer, global::BraneNia.Environments.ExplorerColumn value)
        {
            // A null column becomes a JSON null instead of an empty object, so a null array
            // element stays null in the output.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // The start and end calls must stay paired around every member write, or the writer
            // reports invalid JSON.
            writer.WriteStartObject();

            // LogicalName and SchemaName are skipped when null, just like the three strings marked
            // non-nullable, so this path never writes a null member.
            string __v_logicalName = value.LogicalName;
            if (__v_logicalName != null)
            {
                writer.WriteString(PropName_logicalName, __v_logicalName);
            }

            string __v_schemaName = value.SchemaName;
            if (__v_schemaName != null)
            {
                writer.WriteString(PropName_schemaName, __v_schemaName);
            }

            string __v_displayName = value.DisplayName;
            if (__v_displayName != null)
            {
                writer.WriteString(PropName_displayName, __v_displayName);
            }

            string __v_description = value.Description;
            if (__v_description != null)
            {
                writer.WriteString(PropName_description, __v_description);
            }

            string __v_columnType = value.ColumnType;
            if (__v_columnType != null)
            {
                writer.WriteString(PropName_columnType, __v_columnType);
            }

            // The nullable flags go through the NullableBoolean type info instead of WriteBoolean.
            // The property name must be written first, because Serialize here writes only the
            // value.
            bool? __v_isPrimaryId = value.IsPrimaryId;
            if (__v_isPrimaryId != null)
            {
                writer.WritePropertyName(PropName_isPrimaryId);
                JsonSerializer.Serialize(writer, __v_isPrimaryId, NullableBoolean);
            }

            bool? __v_isPrimaryName = value.IsPrimaryName;
            if (__v_isPrimaryName != null)
            {
                writer.WritePropertyName(PropName_isPrimaryName);
                JsonSerializer.Serialize(writer, __v_isPrimaryName, NullableBoolean);
            }

            bool? __v_isCustom = value.IsCustom;
            if (__v_isCustom != null)
            {
                writer.WritePropertyName(PropName_isCustom);
                JsonSerializer.Serialize(writer, __v_isCustom, NullableBoolean);
            }

            // ModifiedOn is handled the same way through NullableDateTime, so its text format is
            // the one that type info applies.
            global::System.DateTime? __v_modifiedOn = value.ModifiedOn;
            if (__v_modifiedOn != null)
            {
                writer.WritePropertyName(PropName_modifiedOn);
                JsonSerializer.Serialize(writer, __v_modifiedOn, NullableDateTime);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes ExplorerColumn's constructor parameters. Position must match the real
        /// parameter order (0 to 8) and Name must match the property names, because the
        /// deserializer uses them to bind JSON members to constructor arguments. No parameter has a
        /// default value, so a member missing from the JSON receives the type's default, null,
        /// unless the options require constructor parameters. IsNullable is false only for
        /// positions 2, 3 and 4, in line with the property flags above.
        /// </summary>
        private static JsonParameterInfoValues[] ExplorerColumnCtorParamInit() => [
            new()
            {
                Name = "LogicalName",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "SchemaName",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "DisplayName",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Description",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "ColumnType",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "IsPrimaryId",
                ParameterType = typeof(bool?),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "IsPrimaryName",
                ParameterType = typeof(bool?),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "IsCustom",
                ParameterType = typeof(bool?),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "ModifiedOn",
                ParameterType = typeof(global::System.DateTime?),
                Position = 8,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
        ];

        /// <summary>
        /// Holds the array type info in a backing field after the first access; each later access
        /// returns that cached value without asking Options again. The cast is needed because
        /// GetTypeInfo returns the non-generic JsonTypeInfo.
        /// </summary>
        public JsonTypeInfo<ExplorerColumn[]> ExplorerColumnArray => _ExplorerColumnArray ??= (JsonTypeInfo<ExplorerColumn[]>)Options.GetTypeInfo(typeof(ExplorerColumn[]));

        /// <summary>
        /// Builds the type info for ExplorerColumn[] against the given options. Writing the array
        /// uses the handler below; reading it uses the array support built into the library.
        /// </summary>
        private JsonTypeInfo<global::BraneNia.Environments.ExplorerColumn[]> Create_ExplorerColumnArray(JsonSerializerOptions options)
        {
            // When the helper finds no converter for the array type in the options, the default
            // array metadata is built below; otherwise its type info is used as it is.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BraneNia.Environments.ExplorerColumn[]>(options, out JsonTypeInfo<global::BraneNia.Environments.ExplorerColumn[]> jsonTypeInfo))
            {
                var collectionInfo = new JsonCollectionInfoValues<global::BraneNia.Environments.ExplorerColumn[]>
                {
                    // No ObjectCreator is given because the library builds the array itself from
                    // the elements it reads.
                    ObjectCreator = null,
                    SerializeHandler = ExplorerColumnArraySerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateArrayInfo(options, collectionInfo);
                // No number handling is set for the array, so the options' setting applies.
                jsonTypeInfo.NumberHandling = null;
            }

            // Records this context as the resolver that produced the metadata, on both paths,
            // including when the helper supplied the type info.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes the array as a JSON array and passes each element to
        /// ExplorerColumnSerializeHandler. For example, an array holding one column and then a null
        /// gives an array of an object followed by null. An empty array gives an empty JSON array,
        /// and a null array gives JSON null.
        /// </summary>
        private void ExplorerColumnArraySerializeHandler(Utf8JsonWriter writer, global::BraneNia.Environments.ExplorerColumn[] value)
        {
            if (value == null)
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
        /// ExplorerForm type info is cached in the same way as the array: the first access asks
        /// Options, and every later access reuses the stored result.
        /// </summary>
        public JsonTypeInfo<ExplorerForm> ExplorerForm => _ExplorerForm ??= (JsonTypeInfo<ExplorerForm>)Options.GetTypeInfo(typeof(ExplorerForm));

        /// <summary>
        /// Builds the object metadata for ExplorerForm. Reading creates the object through its
        /// nine-parameter constructor, and writing goes through ExplorerFormSerializeHandler.
        /// </summary>
        private JsonTypeInfo<global::BraneNia.Environments.ExplorerForm> Create_ExplorerForm(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BraneNia.Environments.ExplorerForm>(options, out JsonTypeInfo<global::BraneNia.Environments.ExplorerForm> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::BraneNia.Environments.ExplorerForm>
                {
                    // ObjectCreator is null, so the only way to create an ExplorerForm is the
                    // constructor delegate, which casts each slot of args in position order:
                    // Guid?, two strings, three int?, bool?, DateTimeOffset? and a string. A null
                    // slot becomes null, but a boxed value of another type throws
                    // InvalidCastException, so these casts, ExplorerFormCtorParamInit and the
                    // GetConstructor type list must stay in the same order. The property
                    // initializer ignores its argument and uses the captured options.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = args => new global::BraneNia.Environments.ExplorerForm(
                        (global::System.Guid?)args[0],
                        (string)args[1],
                        (string)args[2],
                        (global::System.Nullable<int>)args[3],
                        (global::System.Nullable<int>)args[4],
                        (global::System.Nullable<int>)args[5],
                        (global::System.Nullable<bool>)args[6],
                        (global::System.Nullable<global::System.DateTimeOffset>)args[7],
                        (string)args[8]),
                    PropertyMetadataInitializer = _ => ExplorerFormPropInit(options),
                    ConstructorParameterMetadataInitializer = ExplorerFormCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::BraneNia.Environments.ExplorerForm).GetConstructor(
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                        binder: null,
                        [typeof(global::System.Guid?), typeof(string), typeof(string), typeof(global::System.Nullable<int>), typeof(global::System.Nullable<int>), typeof(global::System.Nullable<int>), typeof(global::System.Nullable<bool>), typeof(global::System.Nullable<global::System.DateTimeOffset>), typeof(string)],
                        modifiers: null),
                        SerializeHandler = ExplorerFormSerializeHandler,
                };

                // CreateObjectInfo puts the creator, the property and parameter initializers and
                // the serialize handler into one typed JsonTypeInfo bound to these options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::BraneNia.Environments.ExplorerForm>(options, objectInfo);
                // No number handling is set for the type, so the options' setting applies, as it
                // does for the array.
                jsonTypeInfo.NumberHandling = null;
            }

            // Records this context as the resolver on both paths, exactly as for the array
            // metadata.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
