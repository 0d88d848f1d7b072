/*
 * Defines how a tool describes its input and reports its outcome: a schema-style parameter list,
 * and a result holding success or an error kind, text, structured data, images and artifacts.
 * Static factories build success, error, cancelled and timed-out results, and GetOrCreateOutput
 * derives a ToolOutput once and keeps its artifact list in step with the result's own.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraneRen.Core.Interfaces;

public class ToolParameters
{
    public string Type { get; set; } = "object";
    public Dictionary<string, ToolProperty> Properties { get; set; } = new();
    public List<string>? Required { get; set; }
    /// <summary>
    /// Left out of JSON, so serialized parameters carry only Type, Properties and Required.
    /// </summary>
    [JsonIgnore]
    public JsonElement? RawInputSchema { get; init; }
}

public class ToolProperty
{
    public string Type { get; set; } = "string";
    public string Description { get; set; } = "";
    public List<string>? Enum { get; set; }
}

public sealed record ToolResultImage(string MediaType, ReadOnlyMemory<byte> Data);
public class ToolResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public object? Data { get; set; }
    public JsonElement? StructuredContent { get; set; }
    public string? Content { get; set; }
    public ToolErrorKind ErrorKind { get; set; }
    public int? ExitCode { get; set; }
    public bool TimedOut { get; set; }
    public bool Cancelled { get; set; }
    /// <summary>
    /// Image bytes are not written when the result is serialized to JSON.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<ToolResultImage> Images { get; init; } = [];
    public bool ResultTruncated { get; set; }
    public int? OriginalResultLength { get; set; }
    public string? ResultDigest { get; set; }
    public ToolOutput? Output { get; set; }
    /// <summary>
    /// Builds Output from this result on the first call and caches it; later calls return the same
    /// instance.
    /// </summary>
    public ToolOutput GetOrCreateOutput()
    {
        var output = Output ?? (Output = ToolOutput.FromResult(this));

        // Replaces the output's artifacts only when this result has some, so an empty list leaves
        // any existing output artifacts untouched.
        if (Artifacts.Count is > 0)
        {
            output.Artifacts.Clear();
            output.Artifacts.AddRange(Artifacts);
        }
        return output;
    }

    public static ToolResult Ok(object? data = null, string? content = null) => new()
    {
        Success = true,
        Data = data,
        Content = content
    };

    /// <summary>
    /// Every result built here has Success false; the optional flags default to a plain execution
    /// failure.
    /// </summary>
    public static ToolResult Error(
        string message,
        ToolErrorKind errorKind = ToolErrorKind.ExecutionFailed,
        int? exitCode = null,
        bool timedOut = false,
        bool cancelled = false) => new()
        {
            Success = false,
            ErrorMessage = message,
            ErrorKind = errorKind,
            ExitCode = exitCode,
            TimedOut = timedOut,
            Cancelled = cancelled
        };

    /// <summary>
    /// Sets both ErrorKind.Cancelled and the Cancelled flag, so either check identifies it.
    /// </summary>
    public static ToolResult CancelledResult(string message = "Tool execution cancelled") =>
        Error(message, ToolErrorKind.Cancelled, cancelled: true);

    /// <summary>
    /// Sets ErrorKind.TimedOut and the TimedOut flag together, keeping any exit code the process
    /// returned.
    /// </summary>
    public static ToolResult TimedOutResult(string message, int? exitCode = null) =>
        Error(message, ToolErrorKind.TimedOut, exitCode, timedOut: true);
    
    public List<ToolArtifact> Artifacts { get; set; } = [];
}
public sealed record ToolArtifactPage(ToolArtifact Artifact, byte[] Content, long Offset, long TotalLength, string? NextContinuationToken);
public sealed record ToolArtifactMaintenanceOptions(DateTimeOffset Now, TimeSpan Retention, IReadOnlyDictionary<string, long>? TenantQuotas = null, long MaxBytes = 0);
