/*
 * Supplies System.Text.Json metadata for ExplorerForm arrays, for the members and constructor
 * parameters of ExplorerForm, and for ExplorerKey. A public accessor such as ExplorerKey asks
 * Options for the type info, and the Create_ methods build it unless the options already hold a
 * custom converter for that type. The array serialize handler passes each element to the
 * single-form handler, which writes an object and leaves out every null member. The ExplorerForm
 * property setters throw if invoked, and a nine-entry constructor parameter list mirrors those
 * properties by name and position. ExplorerKey is built only through its four-argument
 * constructor.
 */
#pragma warning disable CS0162
#pragma warning disable CS8765 // Nullability mismatch between definitino and implementation due to file visibility.

using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace BraneNia.Environments
{
    internal sealed partial class ExplorerMetadataJson : JsonSerializerContext
    {
        /// <summary>
        /// Defines the JSON serialization contract for arrays of <see cref="global::BraneNia.Environments.ExplorerForm"/> instances.
        /// </summary>
        public JsonTypeInfo<ExplorerForm[]> ExplorerFormArray => _ExplorerFormArray ??= (JsonTypeInfo<ExplorerForm[]>)Options.GetTypeInfo(typeof(ExplorerForm[]));

        /// <summary>
        /// Builds the contract for ExplorerForm[] for the given options. Both branches stamp this
        /// context as the origin before returning.
        /// </summary>
        private JsonTypeInfo<ExplorerForm[]> Create_ExplorerFormArray(JsonSerializerOptions options)
        {
            // When the options carry a custom converter that handles ExplorerForm[], that
            // converter's type info is returned here and the default array metadata below is
            // skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<ExplorerForm[]>(options, out JsonTypeInfo<ExplorerForm[]> jsonTypeInfo))
            {
                // No creator delegate is supplied, so the array metadata builds the array itself
                // when reading. SerializeHandler gives the library a direct writing path that it
                // may use instead of the converter.
                JsonCollectionInfoValues<ExplorerForm[]> objectInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = ExplorerFormArraySerializeHandler
                };

                // Element metadata for ExplorerForm is resolved through the same options, so each
                // element follows the ExplorerForm contract.
                jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<ExplorerForm>(options, objectInfo);
                // Null leaves number handling to the options-level setting rather than overriding
                // it for this type.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both branches, including the custom-converter one, so callers can tell this
            // context produced the metadata.
            jsonTypeInfo.OriginatingResolver = this;
            // The caller receives either the converter-based info or the array info, already tied
            // to this context.
            return jsonTypeInfo;
        }
        /// <summary>
        /// Writes an array of forms straight to the writer without a converter lookup per element.
        /// </summary>
        private void ExplorerFormArraySerializeHandler(Utf8JsonWriter writer, ExplorerForm[]? value)
        {
            // A null array becomes the JSON literal null with no brackets, and the method stops
            // there.
            if (value == null)
            {
                // A null value is written as a bare literal where the array would otherwise start.
                writer.WriteNullValue();
                // Returning here keeps WriteStartArray from running after a value has already been
                // written.
                return;
            }

            // Opens the array. The matching WriteEndArray below must run even when the loop body
            // never executes, so an empty array comes out as [].
            writer.WriteStartArray();

            // Elements are written in index order. For example, a two-element array whose second
            // entry is null produces an object followed by null inside the brackets.
            for (int i = 0; i < value.Length; i++)
            {
                // Null elements are not filtered here. The single-form handler writes them as
                // null, so array length and positions are preserved.
                ExplorerFormSerializeHandler(writer, value[i]);
            }
            // Closes the array that WriteStartArray opened.
            writer.WriteEndArray();
        }

        /// <summary>
        /// Returns descriptors for the nine ExplorerForm properties, in the same order as the
        /// fast-path handler writes them. Each descriptor pairs a getter with a setter that throws
        /// InvalidOperationException if invoked, so these properties cannot be assigned through
        /// this metadata.
        /// </summary>
        private static JsonPropertyInfo[] ExplorerFormPropInit(JsonSerializerOptions options)
        {
            // The getter casts obj to ExplorerForm, so passing any other type fails with
            // InvalidCastException. AttributeProviderFactory finds the property by reflection
            // using its exact name and return type, across public and non-public instance members.
            // If either the name or the type stops matching, GetProperty returns null.
            var __Info_formId = new JsonPropertyInfoValues<global::System.Nullable<global::System.Guid>>
            {
                // Converter is null, so the options' converter for the property type is used.
                // JsonPropertyName is null, so the JSON name comes from PropertyName after any
                // naming policy in the options is applied.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerForm),
                Converter = null,
                // Property setter if used in serialization, otherwise placerholder
                Getter = static obj => ((global::BraneNia.Environments.ExplorerForm)obj).FormId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FormId",
                JsonPropertyName = null,

                AttributeProviderFactory = static () => typeof(ExplorerForm).GetProperty(
                    name: "FormId",
                    bindingAttr: global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic,
                    binder: null,
                    returnType: typeof(global::System.Nullable<global::System.Guid>),
                    types: global::System.Array.Empty<global::System.Type>(),
                    modifiers: null)
            };

            // Describes the Name property. A string descriptor has no nullable wrapper, and null
            // is the only absent state for it.
            var __Info_name = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerForm),
                Converter = null,
                // Property setter if used in serialization, otherwise placerholder
                Getter = static obj => ((global::BraneNia.Environments.ExplorerForm)obj).Name,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,

                AttributeProviderFactory = static () => typeof(ExplorerForm).GetProperty(
                    name: "Name",
                    bindingAttr: global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic,
                    binder: null,
                    returnType: typeof(string),
                    types: global::System.Array.Empty<global::System.Type>(),
                    modifiers: null)
            };

            // Describes the Description property, typed and looked up the same way as Name.
            var __Info_description = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerForm),
                Converter = null,
                // Property setter if used in serialization, otherwise placerholder
                Getter = static obj => ((global::BraneNia.Environments.ExplorerForm)obj).Description,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Description",
                JsonPropertyName = null,

                AttributeProviderFactory = static () => typeof(ExplorerForm).GetProperty(
                    name: "Description",
                    bindingAttr: global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic,
                    binder: null,
                    returnType: typeof(string),
                    types: global::System.Array.Empty<global::System.Type>(),
                    modifiers: null)
            };

            // Describes the Type property as a nullable int. The reflection lookup expects
            // Nullable<int>, so changing the property to plain int would make the attribute lookup
            // return null.
            var __Info_type = new JsonPropertyInfoValues<global::System.Nullable<int>>
            {
                // Apart from the name and type, these flags match every other descriptor in this
                // method.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerForm),
                Converter = null,
                // Property setter if used in serialization, otherwise placerholder
                Getter = static obj => ((global::BraneNia.Environments.ExplorerForm)obj).Type,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Type",
                JsonPropertyName = null,

                AttributeProviderFactory = static () => typeof(ExplorerForm).GetProperty(
                    name: "Type",
                    bindingAttr: global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic,
                    binder: null,
                    returnType: typeof(global::System.Nullable<int>),
                    types: global::System.Array.Empty<global::System.Type>(),
                    modifiers: null)
            };

            // Describes FormActivationState, which is another nullable int.
            var __Info_formActivationState = new JsonPropertyInfoValues<global::System.Nullable<int>>
            {
                // The getter reads the current value from the instance. The setter only throws, as
                // it does for the other descriptors.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerForm),
                Converter = null,
                // Property setter if used in serialization, otherwise placerholder
                Getter = static obj => ((global::BraneNia.Environments.ExplorerForm)obj).FormActivationState,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FormActivationState",
                JsonPropertyName = null,

                AttributeProviderFactory = static () => typeof(ExplorerForm).GetProperty(
                    name: "FormActivationState",
                    bindingAttr: global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic,
                    binder: null,
                    returnType: typeof(global::System.Nullable<int>),
                    types: global::System.Array.Empty<global::System.Type>(),
                    modifiers: null)
            };

            // Describes FormPresentation, a nullable int handled like Type.
            var __Info_formPresentation = new JsonPropertyInfoValues<global::System.Nullable<int>>
            {
                // Converter stays null here too, so number handling comes from the options.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerForm),
                Converter = null,
                // Property setter if used in serialization, otherwise placerholder
                Getter = static obj => ((global::BraneNia.Environments.ExplorerForm)obj).FormPresentation,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FormPresentation",
                JsonPropertyName = null,

                AttributeProviderFactory = static () => typeof(ExplorerForm).GetProperty(
                    name: "FormPresentation",
                    bindingAttr: global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic,
                    binder: null,
                    returnType: typeof(global::System.Nullable<int>),
                    types: global::System.Array.Empty<global::System.Type>(),
                    modifiers: null)
            };

            // Describes IsDefault as a nullable bool, giving three states: true, false, and absent
            // when null.
            var __Info_isDefault = new JsonPropertyInfoValues<global::System.Nullable<bool>>
            {
                // The getter returns the nullable bool unchanged, and a null result is what makes
                // the fast path omit the property.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerForm),
                Converter = null,
                // Property setter if used in serialization, otherwise placerholder
                Getter = static obj => ((global::BraneNia.Environments.ExplorerForm)obj).IsDefault,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsDefault",
                JsonPropertyName = null,

                AttributeProviderFactory = static () => typeof(ExplorerForm).GetProperty(
                    name: "IsDefault",
                    bindingAttr: global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic,
                    binder: null,
                    returnType: typeof(global::System.Nullable<bool>),
                    types: global::System.Array.Empty<global::System.Type>(),
                    modifiers: null)
            };

            // Describes PublishedOn as a nullable DateTimeOffset. The library's DateTimeOffset
            // converter keeps the UTC offset in the text it writes.
            var __Info_publishedOn = new JsonPropertyInfoValues<global::System.Nullable<global::System.DateTimeOffset>>
            {
                // The reflection lookup expects Nullable<DateTimeOffset> exactly. Switching the
                // property to DateTime would make the attribute provider return null.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerForm),
                Converter = null,
                // Property setter if used in serialization, otherwise placerholder
                Getter = static obj => ((global::BraneNia.Environments.ExplorerForm)obj).PublishedOn,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PublishedOn",
                JsonPropertyName = null,

                AttributeProviderFactory = static () => typeof(ExplorerForm).GetProperty(
                    name: "PublishedOn",
                    bindingAttr: global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic,
                    binder: null,
                    returnType: typeof(global::System.Nullable<global::System.DateTimeOffset>),
                    types: global::System.Array.Empty<global::System.Type>(),
                    modifiers: null)
            };

            // Describes UniqueName, a string property and the last of the nine.
            var __Info_uniqueName = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraneNia.Environments.ExplorerForm),
                Converter = null,
                // Property setter if used in serialization, otherwise placerholder
                Getter = static obj => ((global::BraneNia.Environments.ExplorerForm)obj).UniqueName,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UniqueName",
                JsonPropertyName = null,

                AttributeProviderFactory = static () => typeof(ExplorerForm).GetProperty(
                    name: "UniqueName",
                    bindingAttr: global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic,
                    binder: null,
                    returnType: typeof(string),
                    types: global::System.Array.Empty<global::System.Type>(),
                    modifiers: null)
            };
            // Each descriptor is turned into property info against the same options. The resulting
            // array holds exactly nine entries, in declaration order.
            return new JsonPropertyInfo[]
                {
                    JsonMetadataServices.CreatePropertyInfo(options, __Info_formId),JsonMetadataServices.CreatePropertyInfo(options, __Info_name),JsonMetadataServices.CreatePropertyInfo(options, __Info_description),JsonMetadataServices.CreatePropertyInfo(options, __Info_type),JsonMetadataServices.CreatePropertyInfo(options, __Info_formActivationState),JsonMetadataServices.CreatePropertyInfo(options, __Info_formPresentation),JsonMetadataServices.CreatePropertyInfo(options, __Info_isDefault),JsonMetadataServices.CreatePropertyInfo(options, __Info_publishedOn),JsonMetadataServices.CreatePropertyInfo(options, __Info_uniqueName),
                };
        }
		
		/// <summary>
		/// Writes one form directly. Each member is read once into a local, and it is written only
		/// when that value is not null. For example, a form with only Name set becomes an object
		/// holding just the name entry.
		/// </summary>
		private void ExplorerFormSerializeHandler(Utf8JsonWriter writer, ExplorerForm? value)
        {
            // A null form is written as the JSON literal null instead of as an object.
            if(value is null)
            {
                // This is also what the array handler relies on to keep null elements in place.
                writer.WriteNullValue();
                // Returning here keeps WriteStartObject from following a value that has already
                // been written.
                return;
            }

            // Opens the object. The inner braces only scope the per-property locals.
            writer.WriteStartObject();
            {
                // Guid
                var value_formId = value.FormId;
                // Reading the getter once into a local means the null check and the written value
                // come from the same read.
                if(value_formId is not null)
                {
                    // The property name is written first, and the value must follow it
                    // immediately, or the writer is left in an invalid state.
                    writer.WritePropertyName(PropName_formId);

                    // Uses this context's Guid metadata, so serialization does not fall back to
                    // reflection.
                    var info_formId = NullableGuid;
                    // The value is known to be non-null at this point, so a Guid value is emitted
                    // rather than a null literal.
                    JsonSerializer.Serialize(writer, value_formId, info_formId);
                }
                // String
                var value_name = value.Name;
                // A null Name is skipped entirely rather than written as null.
                if(value_name is not null)
                {
                    // Strings are written directly with WriteString, which applies the writer's
                    // encoder for escaping.
                    writer.WriteString(PropName_name, value_name);
                }
                // String
                var value_description = value.Description;
                // A null Description is likewise left out of the output.
                if(value_description is not null)
                {
                    // Writes the name and the value in a single call, with no separate
                    // property-name step.
                    writer.WriteString(PropName_description, value_description);
                }
                // Int32
                var value_type = value.Type;
                // An int of 0 is not null, so it is still written. Only a missing value is
                // omitted.
                if(value_type is not null)
                {
                    // The name is written before the value, which follows through the shared
                    // nullable int metadata.
                    writer.WritePropertyName(PropName_type);

                    // The same NullableInt32 metadata is reused for all three int members.
                    var info_type = NullableInt32;
                    // Serializing through the type info lets the options' number settings apply to
                    // the value.
                    JsonSerializer.Serialize(writer, value_type, info_type);
                }
                // Int32
                var value_formActivationState = value.FormActivationState;
                // FormActivationState follows the same omit-when-null rule.
                if(value_formActivationState is not null)
                {
                    // Name first, then the value from the nullable int metadata.
                    writer.WritePropertyName(PropName_formActivationState);

                    // Reuses the nullable int metadata from Type.
                    var info_formActivationState = NullableInt32;
                    // Writes the activation state value.
                    JsonSerializer.Serialize(writer, value_formActivationState, info_formActivationState);
                }
                // Int32
                var value_formPresentation = value.FormPresentation;
                // FormPresentation follows the same omit-when-null rule.
                if(value_formPresentation is not null)
                {
                    // Name first, then the value.
                    writer.WritePropertyName(PropName_formPresentation);

                    // Reuses the nullable int metadata again.
                    var info_formPresentation = NullableInt32;
                    // Writes the presentation value.
                    JsonSerializer.Serialize(writer, value_formPresentation, info_formPresentation);
                }
                // Boolean
                var value_isDefault = value.IsDefault;
                // A value of false is not null, so it is written. For example, IsDefault set to
                // false appears as false, while null leaves the member out.
                if(value_isDefault is not null)
                {
                    // Name first, then the boolean value.
                    writer.WritePropertyName(PropName_isDefault);

                    // Uses this context's nullable bool metadata.
                    var info_isDefault = NullableBoolean;
                    // Writes true or false.
                    JsonSerializer.Serialize(writer, value_isDefault, info_isDefault);
                }
                // DateTime
                var value_publishedOn = value.PublishedOn;
                // PublishedOn is written only when a timestamp is present.
                if(value_publishedOn is not null)
                {
                    // Name first, then the timestamp value.
                    writer.WritePropertyName(PropName_publishedOn);

                    // Uses the nullable DateTimeOffset metadata, which keeps the offset in the
                    // output text.
                    var info_publishedOn = NullableDateTimeOffset;
                    // Writes the timestamp.
                    JsonSerializer.Serialize(writer, value_publishedOn, info_publishedOn);
                }
                // String
                var value_uniqueName = value.UniqueName;
                // UniqueName is the last member written, and it is skipped when null.
                if(value_uniqueName is not null)
                {
                    // Written directly, in the same way as Name and Description.
                    writer.WriteString(PropName_uniqueName, value_uniqueName);
                }
            }

            // Closes the object. A form whose members are all null is therefore written as an
            // empty object.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Lists nine constructor parameters that match the nine properties by name, at positions 0
        /// through 8. None has a default value, and each accepts null.
        /// </summary>
        private static JsonParameterInfoValues[] ExplorerFormCtorParamInit() => new[]
        {
            new JsonParameterInfoValues
            {
                // Name and Position must stay in step with both the constructor's parameter order
                // and the property names, because incoming JSON members are bound to parameters
                // through the matching properties.
                Name = "FormId",
                ParameterType = typeof(global::System.Nullable<global::System.Guid>),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Description",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Type",
                ParameterType = typeof(global::System.Nullable<int>),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "FormActivationState",
                ParameterType = typeof(global::System.Nullable<int>),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "FormPresentation",
                ParameterType = typeof(global::System.Nullable<int>),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "IsDefault",
                ParameterType = typeof(global::System.Nullable<bool>),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "PublishedOn",
                ParameterType = typeof(global::System.Nullable<global::System.DateTimeOffset>),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "UniqueName",
                ParameterType = typeof(string),
                Position = 8,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            }
        };

        /// <summary>
        /// Resolved once through Options and then cached in the backing field, so later reads
        /// return the same instance.
        /// </summary>
        public JsonTypeInfo<ExplorerKey> ExplorerKey => _ExplorerKey ??= (JsonTypeInfo<ExplorerKey>)Options.GetTypeInfo(typeof(ExplorerKey));

        /// <summary>
        /// Builds the ExplorerKey contract, which creates instances only through its parameterized
        /// constructor.
        /// </summary>
        private JsonTypeInfo<ExplorerKey> Create_ExplorerKey(JsonSerializerOptions options)
        {
            // A custom converter for ExplorerKey in the options takes precedence, and the object
            // metadata below is then skipped.
            if(!TryGetTypeInfoForRuntimeCustomConverter<ExplorerKey>(options, out JsonTypeInfo<ExplorerKey> jsonTypeInfo))
            {
                // There is no parameterless creator. The delegate casts args by position: 0 name,
                // 1 entityName, 2 displayName, 3 attributes. For example, ["k", "e", "d", ["a"]]
                // produces ExplorerKey(name: "k", entityName: "e", displayName: "d", attributes:
                // ["a"]). If this order drifts from the parameter metadata, strings can be swapped
                // silently, or the string[] cast can fail. The constructor lookup requires the
                // exact (string, string, string, string[]) signature and returns null if no
                // constructor matches.
                JsonObjectInfoValues<ExplorerKey> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static (object[] args) => new ExplorerKey(
                        name: (string)args[0],
                        entityName: (string)args[1],
                        displayName: (string)args[2],
                        attributes: (string[])args[3]),

                    PropertyMetadataInitializer = _ => ExplorerKeyPropInit(options),
                    ConstructorParameterMetadataInitializer = ExplorerKeyCtorParamInit,

                    ConstructorAttributeProviderFactory = static () => typeof(ExplorerKey).GetConstructor(
                        bindingAttr: global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic,
                        binder: null,
                        types: new global::System.Type[]
                        {
                            typeof(string),
                            typeof(string),
                            typeof(string),
                            typeof(string[])
                        },
                        modifiers: null),

                    SerializeHandler = ExplorerKeySerializeHandler
                };

                // Combines the creator, the property and parameter initializers, and the fast-path
                // handler into object metadata for these options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<ExplorerKey>(options, objectInfo);
                // Null leaves number handling to the options for ExplorerKey as well.
                jsonTypeInfo.NumberHandling = null;
            }

            // As with the array contract, this context is stamped as the origin on both branches.
            jsonTypeInfo.OriginatingResolver = this;
            // Returns the metadata, which the ExplorerKey accessor then caches.
            return jsonTypeInfo;
        }		
    }
}
