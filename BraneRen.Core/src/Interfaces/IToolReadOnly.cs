/*
 * Flags whether a tool is read-only.
 */
namespace BraneRen.Core.Interfaces;

public interface IToolReadOnly
{
    bool IsReadOnly { get; }
}
