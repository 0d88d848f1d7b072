/*
 * Binding kinds for tools, with Local as the default.
 */
namespace BraneRen.Core.Interfaces;

public enum ToolBindingKind { Local, Remote }
