/*
 * One checklist entry, keyed and labelled; required by default, help text optional.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record SupplierChecklistItem(
    string Key,
    string Label,
    string Kind,
    bool Required = true,
    string? HelpText = null);
