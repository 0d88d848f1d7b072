/*
 * Keeps tools in a thread-safe map keyed by tool name, allowing overwrite, compare-and-swap
 * replacement, removal by name or by exact entry, and lookup filtered by availability.
 */
using System.Collections.Concurrent;

namespace BraneRen.Core.Interfaces;

public class ToolRegistry
{
    private readonly ConcurrentDictionary<string, ITool> _tools = new();

    public void Register(ITool tool)
    {
        // Overwrites any tool already registered under the same name.
        _tools[tool.Name] = tool;
    }

    /// <summary>
    /// With a null previous, adds only if the name is free; otherwise replaces only if the stored
    /// tool still equals previous, returning false if another writer changed it first.
    /// </summary>
    public bool TryUpdate(ITool tool, ITool? previous)
    {
        return previous is null ? _tools.TryAdd(tool.Name, tool) : _tools.TryUpdate(tool.Name, tool, previous);
    }

    /// <summary>
    /// Removes the entry only while the name still maps to this tool, so a newer replacement stays
    /// registered.
    /// </summary>
    public bool Unregister(ITool tool) => _tools.TryRemove(new(tool.Name, tool));

    public ITool? GetTool(string name) => _tools.TryGetValue(name, out var tool) ? tool : null;

    public bool Unregister(string name)
    {
        return _tools.TryRemove(name, out _);
    }

    public IEnumerable<ITool> GetAllTools()
    {
        // Returns every registered tool, whether or not it is currently available.
        return _tools.Values;
    }

    /// <summary>
    /// IsAvailable is checked again each time the sequence is enumerated.
    /// </summary>
    public IEnumerable<ITool> GetAvailableTools()
    {
        return _tools.Values.Where(t => t.IsAvailable());
    }
}
