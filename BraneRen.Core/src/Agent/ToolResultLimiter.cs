using System.Security.Cryptography;
using System.Text;
using BraneRen.Core.Interfaces;

namespace BraneRen.Core.Agent;

/// <summary>Bounds serialized tool results before they enter the next model prompt.</summary>
public static class ToolResultLimiter
{
    /// <summary>Default model-context budget for one tool result.</summary>
    public const int DefaultMaxCharacters = 32_000;

    /// <summary>Return content within budget or replace its middle with a digest marker.</summary>
    /// <param name="content">Raw deterministic content; <c>null</c> is treated as empty.</param>
    /// <param name="maxCharacters">Maximum characters returned; non-positive values return the content unchanged.</param>
    /// <returns>Content suitable for a model tool result.</returns>
    /// <remarks>
    /// <para><b>Why middle, not tail:</b> tools typically front-load their most informative output — permission checks,
    /// schemas, exit codes, error messages — and the tail is often a low-value suffix (closing braces, truncated
    /// stack trace). Keeping head + tail preserves both the most useful lines and any actionable trailing context,
    /// while the middle is the candidate for replacement.</para>
    /// <para>Use <see cref="LimitResultForModel"/> when the full canonical output is already retained in an artifact and
    /// the model-visible fields of the result must be replaced atomically.</para>
    /// </remarks>
    public static string LimitForModel(string? content, int maxCharacters = DefaultMaxCharacters)
    {
        // Null, empty, within-budget content and a non-positive budget all return unchanged, with
        // null becoming empty.
        if (string.IsNullOrEmpty(content) || maxCharacters <= 0 || content.Length <= maxCharacters)
        {
            return content ?? string.Empty;
        }

        // The digest is the first 16 hex characters (64 bits) of the SHA-256 of the UTF-8 bytes,
        // in lower case.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content)))[..16].ToLowerInvariant();
        var marker = $"\n\n[TRUNCATED: original_chars={content.Length}; sha256={digest}]\n";
        // When even the marker does not fit, no content is kept, only the cut marker.
        if (marker.Length >= maxCharacters)
        {
            return marker[..maxCharacters];
        }

        var keep = maxCharacters - marker.Length;
        // Head takes the odd character. Example: budget 100 with a 59-character marker gives keep
        // 41, head 21, tail 20. The output is then exactly 100 characters.
        var head = (keep + 1) / 2;
        var tail = keep - head;
        return content[..head] + marker + content[^tail..];
    }

    /// <summary>Reduce a successful result's canonical content to the model transport budget.</summary>
    /// <param name="result">Successful result whose content would otherwise be emitted verbatim.</param>
    /// <param name="maxCharacters">Combined private preview retained in the returned transport projection.</param>
    /// <returns>The same result instance with its model-visible fields replaced by the bounded projection.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="result"/> is null.</exception>
    public static ToolResult LimitResultForModel(ToolResult result, int maxCharacters = DefaultMaxCharacters)
    {
        ArgumentNullException.ThrowIfNull(result);
        var output = result.GetOrCreateOutput();
        var canonical = output.ToModelText();
        // One marker line per artifact, with a blank id shown as "unknown".
        var artifactMarkers = string.Join(
            '\n',
            output.Artifacts.Select(artifact => $"[ARTIFACT id={(string.IsNullOrWhiteSpace(artifact.ArtifactId) ? "unknown" : artifact.ArtifactId)}]"));
        // Text is preferred. Raw JSON is used only when Text is empty.
        var structured = string.IsNullOrEmpty(output.Text) && output.Json is { } json
            ? json.GetRawText()
            : output.Text ?? string.Empty;
        // With artifacts, the markers come first and the structured text gets the remaining budget
        // less one for the newline. Example: budget 100 and 30 marker characters leave 69.
        var transport = artifactMarkers.Length == 0
            ? LimitForModel(canonical, maxCharacters)
            : artifactMarkers.Length >= maxCharacters
                ? artifactMarkers[..maxCharacters]
                : artifactMarkers + (structured.Length == 0
                    ? string.Empty
                    : '\n' + LimitForModel(structured, maxCharacters - artifactMarkers.Length - 1));
        // The ??= and |= keep the first recorded length, digest and truncation flag, so limiting
        // an already limited result does not overwrite them.
        result.OriginalResultLength ??= canonical.Length;
        result.ResultTruncated |= !string.Equals(canonical, transport, StringComparison.Ordinal);
        result.ResultDigest ??= ToolExecutionReceipt.Digest(canonical);
        result.Content = transport;
        output.Text = transport;
        output.Truncated = result.ResultTruncated;
        output.OriginalLength = result.OriginalResultLength;
        output.Digest = result.ResultDigest;
        return result;
    }
}
