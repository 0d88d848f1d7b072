/*
 * Tool contracts. A declaration carries a name, description and parameters; ITool adds execution
 * and an availability check; IStreamingTool adds execution that reports progress. IToolHandler
 * runs on raw JSON arguments with an agent context and returns a string.
 */
using System.Text.Json;
using BraneRen.Core.Entities;

namespace BraneRen.Core.Interfaces;

public interface IToolDeclaration
{
    string Name { get; }
    string Description { get; }
    ToolParameters Parameters { get; }
}

public interface ITool : IToolDeclaration
{
    Task<ToolResult> ExecuteAsync(
        Dictionary<string, object?> parameters,
        CancellationToken cancellationToken = default);

    bool IsAvailable();
}

/// <summary>
/// IToolHandler does not extend IToolDeclaration and declares its own Name.
/// </summary>
public interface IToolHandler
{
    string Name { get; }

    Task<string> ExecuteAsync(JsonElement arguments, AgentContext context, CancellationToken ct = default);
}

public interface IStreamingTool : ITool
{
    Task<ToolResult> ExecuteStreamingAsync(
        Dictionary<string, object?> parameters,
        IProgress<ToolProgress> progress,
        CancellationToken cancellationToken = default);
}
