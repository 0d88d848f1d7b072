/*
 * Kinds of artifact content, with Text as the zero default.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace BraneRen.Core.Interfaces;

public enum ToolArtifactKind { Text, Json, File, Image, Binary, Table, Log, Other }
