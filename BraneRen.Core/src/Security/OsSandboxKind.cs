/*
 * Operating-system sandbox mechanisms, with None as the zero default.
 */
namespace BraneRen.Core.Security;

public enum OsSandboxKind
{
    None = 0,
    WindowsJobObject,
    WindowsAppContainer,
    Bubblewrap,
    SandboxExec
}
