using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraneRen.Core.Agent;

/// <summary>
/// Source-generated JSON for the session's runtimeStateJson entry, in the same Web (camelCase)
/// shape that <see cref="AgentRunState.Deserialize"/> reads.
/// </summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(AgentRunState))]
internal sealed partial class RuntimeStateJsonContext : JsonSerializerContext;
