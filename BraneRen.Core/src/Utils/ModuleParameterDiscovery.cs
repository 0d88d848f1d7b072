/*
 * Reflects over a configuration type marked [ModuleConfigOptions], including its nested classes,
 * in two parallel ways: Discover emits one ModuleConfigParameters row per leaf property, and
 * GenerateJsonSchema emits a draft-07 schema string. Both walks visit only public instance
 * properties that carry [ModuleConfigParameter] and lack [JsonIgnore]. They name each property by
 * its JSON name and flatten nesting into dot-joined keys such as "smtp.port". Defaults come from
 * creating a fresh instance of each property's declaring type and reading the property, so they
 * reflect that type's initializers and constructor.
 */
using System.Reflection;
using System.Text.Json.Serialization;
using BraneRen.Core.Attributes;
using BraneRen.Core.Entities.Schema;

namespace BraneRen.Core.Utils;

/// <summary>
/// 从 [ModuleConfigParameter] 特性扫描连接器配置模型，生成扁平参数声明列表。
/// </summary>
public static class ModuleParameterDiscovery
{
    /// <summary>
    /// 扫描连接器的 Options / Config 类型，返回扁平参数声明列表。
    /// </summary>
    public static List<ModuleConfigParameters> Discover(Type optionsType, string moduleId)
    {
        // 校验根类型必须声明 [ModuleConfigOptions]
        if (optionsType.GetCustomAttribute<ModuleConfigOptionsAttribute>() == null)
            throw new ArgumentException($"Type '{optionsType.FullName}' is not decorated with [ModuleConfigOptions]");

        var results = new List<ModuleConfigParameters>();
        // The walk starts with an empty prefix and no inherited category, so top-level keys are
        // bare JSON names.
        WalkProperties(optionsType, optionsType, "", null, results, moduleId);
        return results;
    }

    private static void WalkProperties(
        Type rootType, Type currentType, string prefix, string? parentCategory,
        List<ModuleConfigParameters> results, string moduleId)
    {
        foreach (var prop in currentType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (prop.GetCustomAttribute<JsonIgnoreAttribute>() != null)
                continue;

            var paramAttr = prop.GetCustomAttribute<ModuleConfigParameterAttribute>();
            if (paramAttr == null)
                continue;

            var jsonName = ResolveJsonName(prop);
            // For example, prefix "smtp" and property Port give "smtp.port"; at top level the key
            // is just "port".
            var parameterKey = string.IsNullOrEmpty(prefix) ? jsonName : $"{prefix}.{jsonName}";
            // A property's own Category wins; otherwise it inherits the enclosing property's
            // category, which is passed down on recursion.
            var category = paramAttr.Category ?? parentCategory;
            // Falls back to the C# property name when no display name is set.
            var displayName = paramAttr.DisplayNameZh ?? prop.Name;
            var description = paramAttr.Description;

            // int? and other Nullable<T> types are treated as T, so nullable numbers still count
            // as leaves.
            var propType = UnwrapNullable(prop.PropertyType);

            // 叶子属性
            if (IsLeafType(propType) || propType.IsEnum || IsStringList(propType))
            {
                // Enums reach "string" through MapValueType's fallback, and List<string> is forced
                // to "string".
                var valueType = IsStringList(propType) ? "string" : MapValueType(propType);
                var defaultValueJson = GetDefaultValue(prop);

                // Each row gets a new Guid and the current UTC time, so calling Discover twice
                // yields different Ids for the same keys.
                results.Add(new ModuleConfigParameters
                {
                    Id = Guid.NewGuid(),
                    BusinessModuleId = moduleId,
                    ParameterKey = parameterKey,
                    DisplayName = displayName,
                    ValueType = valueType,
                    DefaultValueJson = defaultValueJson,
                    Category = category,
                    Description = description,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                });
                continue;
            }

            // 嵌套类型递归
            if (propType.IsClass && propType != typeof(string))
            {
                // The nested property must itself carry [ModuleConfigParameter], or the check
                // above skips it along with all of its children; its key becomes the children's
                // prefix. Types that are neither leaves nor classes, such as DateTime, produce
                // nothing.
                WalkProperties(rootType, propType, parameterKey, category, results, moduleId);
            }
        }
    }

    /// <summary>
    /// 判断类型是否为 List&lt;string&gt;（单叶子值类型，不作为嵌套 class 递归）。
    /// </summary>
    private static bool IsStringList(Type type)
    {
        return type.IsGenericType
            && type.GetGenericTypeDefinition() == typeof(List<>)
            && type.GetGenericArguments()[0] == typeof(string);
    }

    /// <summary>
    /// 解析 JSON 属性名：优先取 [JsonPropertyName]，否则 first-lower camelCase。
    /// </summary>
    private static string ResolveJsonName(PropertyInfo prop)
    {
        var jsonAttr = prop.GetCustomAttribute<JsonPropertyNameAttribute>();
        if (jsonAttr != null)
            return jsonAttr.Name;

        var name = prop.Name;
        if (name.Length == 0) return name;
        // Only the first character is lowered: MaxRetries becomes maxRetries, and URL becomes uRL.
        var first = char.ToLowerInvariant(name[0]);
        return string.Concat(first.ToString(), name.AsSpan(1));
    }

    private static bool IsLeafType(Type type)
    {
        // Only these exact types count as leaves; byte, uint, Guid, DateTime and others do not.
        return type == typeof(string)
            || type == typeof(bool)
            || type == typeof(int)
            || type == typeof(long)
            || type == typeof(short)
            || type == typeof(float)
            || type == typeof(double)
            || type == typeof(decimal);
    }

    /// <summary>
    /// 判断类型是否为 Dictionary&lt;string,V&gt;。
    /// </summary>
    private static bool IsDictionary(Type type, out Type valueType)
    {
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
        {
            var args = type.GetGenericArguments();
            if (args[0] == typeof(string))
            {
                // On success the out value is the dictionary's value type; otherwise it is set to
                // typeof(void).
                valueType = args[1];
                return true;
            }
        }
        valueType = typeof(void);
        return false;
    }

    private static Type UnwrapNullable(Type type)
    {
        // Returns T for Nullable<T> and returns any other type, including reference types,
        // unchanged.
        return Nullable.GetUnderlyingType(type) ?? type;
    }

    private static string MapValueType(Type type)
    {
        if (type == typeof(bool)) return "bool";
        // All three integer widths map to "int" and float and double map to "double", while
        // decimal keeps its own name.
        if (type == typeof(int) || type == typeof(long) || type == typeof(short)) return "int";
        if (type == typeof(float) || type == typeof(double)) return "double";
        if (type == typeof(decimal)) return "decimal";
        return "string";
    }

    private static string? GetDefaultValue(PropertyInfo prop)
    {
        try
        {
            // This needs a parameterless constructor on the declaring type; if construction or the
            // getter throws, the catch returns null, meaning no default.
            var instance = Activator.CreateInstance(prop.DeclaringType!);
            var value = prop.GetValue(instance);
            if (value == null) return null;
            // true becomes "true" rather than "True", and an empty string becomes the
            // two-character JSON literal "" so it stays distinct from null; other values use
            // ToString, so an enum gives its member name.
            return value switch
            {
                bool b => b.ToString().ToLowerInvariant(),
                string s when s.Length == 0 => "\"\"",
                _ => value.ToString()
            };
        }
        catch
        {
            return null;
        }
    }

    private static object? GetSchemaDefault(PropertyInfo prop)
    {
        try
        {
            // Uses the same fresh-instance approach as GetDefaultValue, but primitives and strings
            // are returned as objects, so the serializer writes them as JSON booleans, numbers and
            // strings rather than text.
            var value = prop.GetValue(Activator.CreateInstance(prop.DeclaringType!));
            // Anything else, such as an enum, becomes its ToString text, which matches the names
            // listed in the schema's "enum".
            return value switch
            {
                null => null,
                bool or int or long or short or float or double or decimal or string => value,
                _ => value.ToString()
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 将 Options 类型生成 JSON Schema draft-07 格式字符串。
    /// </summary>
    public static string GenerateJsonSchema(Type optionsType)
    {
        if (optionsType.GetCustomAttribute<ModuleConfigOptionsAttribute>() == null)
            throw new ArgumentException($"Type '{optionsType.FullName}' is not decorated with [ModuleConfigOptions]");

        var properties = new Dictionary<string, object>();
        var required = new List<string>();
        // properties is one flat map: nested classes add their fields to it under dotted keys
        // rather than as nested "object" schemas.
        WalkPropertiesForSchema(optionsType, "", properties, required);

        var schema = new Dictionary<string, object?>
        {
            ["$schema"] = "https://json-schema.org/draft-07/schema#",
            ["type"] = "object",
            ["properties"] = properties
        };
        // The "required" key is left out entirely when no parameter is marked Required.
        if (required.Count > 0)
            schema["required"] = required;

        // The camel-case policy affects only object property names; dictionary keys such as
        // "$schema" and "smtp.port" are written exactly as stored.
        return System.Text.Json.JsonSerializer.Serialize(schema, new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
        });
    }

    private static void WalkPropertiesForSchema(
        Type currentType, string prefix,
        Dictionary<string, object> properties, List<string> required)
    {
        foreach (var prop in currentType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (prop.GetCustomAttribute<JsonIgnoreAttribute>() != null)
                continue;

            var paramAttr = prop.GetCustomAttribute<ModuleConfigParameterAttribute>();
            if (paramAttr == null)
                continue;

            var jsonName = ResolveJsonName(prop);
            var parameterKey = string.IsNullOrEmpty(prefix) ? jsonName : $"{prefix}.{jsonName}";

            var propType = UnwrapNullable(prop.PropertyType);

            // Unlike Discover, the schema uses only each property's own Category and
            // DisplayNameZh, with no parent category or property-name fallback.
            var propSchema = new Dictionary<string, object?>();

            // 类型映射
            if (propType == typeof(string))
            {
                propSchema["type"] = "string";
                if (!string.IsNullOrEmpty(paramAttr.Options))
                    propSchema["enum"] = paramAttr.Options.Split(';').Select(o => o.Trim()).ToArray();
            }
            else if (propType == typeof(bool))
            {
                propSchema["type"] = "boolean";
            }
            else if (propType == typeof(int) || propType == typeof(long) || propType == typeof(short))
            {
                propSchema["type"] = "integer";
            }
            else if (propType == typeof(float) || propType == typeof(double) || propType == typeof(decimal))
            {
                propSchema["type"] = "number";
            }
            else if (propType.IsEnum)
            {
                propSchema["type"] = "string";
                // Enum member names, not their numeric values, are the allowed values.
                propSchema["enum"] = Enum.GetNames(propType);
            }
            else if (propType.IsClass && propType != typeof(string) && !IsStringList(propType))
            {
                // Recurses with this property's key as the prefix and skips the title, default and
                // required handling below, so a nested class contributes only its children.
                WalkPropertiesForSchema(propType, parameterKey, properties, required);
                continue;
            }
            else
            {
                // List<string> is excluded from recursion above and ends up here, as do unlisted
                // types such as DateTime.
                propSchema["type"] = "string"; // 兜底
            }

            // 标题
            if (!string.IsNullOrEmpty(paramAttr.DisplayNameZh))
                propSchema["title"] = paramAttr.DisplayNameZh;

            // 描述
            if (!string.IsNullOrEmpty(paramAttr.Description))
                propSchema["description"] = paramAttr.Description;

            // 分类
            if (!string.IsNullOrEmpty(paramAttr.Category))
                propSchema["category"] = paramAttr.Category;

            // 占位符
            if (!string.IsNullOrEmpty(paramAttr.Placeholder))
                propSchema["placeholder"] = paramAttr.Placeholder;

            // required
            if (paramAttr.Required)
                required.Add(parameterKey);

            // FieldType
            if (!string.IsNullOrEmpty(paramAttr.FieldType))
                propSchema["fieldType"] = paramAttr.FieldType;

            // DefaultValue
            var defaultJson = GetSchemaDefault(prop);
            // Only non-null defaults are written, so a failed instance creation leaves "default"
            // out.
            if (defaultJson != null)
                propSchema["default"] = defaultJson;

            // Indexer assignment means a later property with the same dotted key replaces an
            // earlier one.
            properties[parameterKey] = propSchema;
        }
    }
}
