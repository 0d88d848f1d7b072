/*
 * Holds a JSON-serializable evaluation manifest and a record of observed run facts. The manifest
 * names the schema, suite, model, prompt, toolset and environment, and lists its cases. Validate
 * checks those fields in a fixed order and throws on the first one that fails. Serialize writes
 * the manifest as indented JSON. The execution record keeps outcome flags, counters, token totals,
 * latency and an optional string fact map that defaults to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraneRen.Core.Evaluation;

/// <summary>
/// Deterministic, versioned contract for model, tool, scenario, and runtime evaluation.
/// It is an execution instrument and never grants authority to a model.
/// </summary>
public sealed record AgentEvalManifest(
    [property: System.Text.Json.Serialization.JsonPropertyName("schemaVersion")] string SchemaVersion,
    [property: System.Text.Json.Serialization.JsonPropertyName("suiteName")] string SuiteName,
    [property: System.Text.Json.Serialization.JsonPropertyName("suiteVersion")] string SuiteVersion,
    [property: System.Text.Json.Serialization.JsonPropertyName("modelId")] string ModelId,
    [property: System.Text.Json.Serialization.JsonPropertyName("promptVersion")] string PromptVersion,
    [property: System.Text.Json.Serialization.JsonPropertyName("toolsetFingerprint")] string ToolsetFingerprint,
    [property: System.Text.Json.Serialization.JsonPropertyName("environmentFingerprint")] string EnvironmentFingerprint,
    [property: System.Text.Json.Serialization.JsonPropertyName("cases")] IReadOnlyList<AgentEvalCase> Cases,
    [property: System.Text.Json.Serialization.JsonPropertyName("evaluatorVersion")] string EvaluatorVersion = "host-deterministic-v1")
{
    /// <summary>
    /// Throws InvalidOperationException at the first failing check and returns normally when all
    /// pass. A manifest missing both its schema version and its model id reports only the schema
    /// version. EvaluatorVersion is not checked, and duplicate case ids are accepted.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(SchemaVersion))
        {
            throw new InvalidOperationException("Agent evaluation schema version is required.");
        }

        // A blank name or a blank version fails with the same suite-identity message.
        if (string.IsNullOrWhiteSpace(SuiteName) || string.IsNullOrWhiteSpace(SuiteVersion))
        {
            throw new InvalidOperationException("Agent evaluation suite identity is required.");
        }

        if (string.IsNullOrWhiteSpace(ModelId))
        {
            throw new InvalidOperationException("Agent evaluation model id is required.");
        }

        // PromptVersion is checked here and reported under the shared fingerprint message
        // alongside ToolsetFingerprint.
        if (string.IsNullOrWhiteSpace(PromptVersion) || string.IsNullOrWhiteSpace(ToolsetFingerprint))
        {
            throw new InvalidOperationException("Prompt and toolset fingerprints are required.");
        }

        if (string.IsNullOrWhiteSpace(EnvironmentFingerprint))
        {
            throw new InvalidOperationException("Agent evaluation environment fingerprint is required.");
        }

        // The null test comes first so that reading Count cannot fail on a missing list; an empty
        // list is rejected the same way.
        if (Cases == null || Cases.Count == 0)
        {
            throw new InvalidOperationException("Agent evaluation manifests require at least one case.");
        }

        // Only case ids are checked here, and a whitespace-only id such as " " counts as missing.
        if (Cases.Any(testCase => string.IsNullOrWhiteSpace(testCase.CaseId)))
        {
            throw new InvalidOperationException("Every Agent evaluation case requires an id.");
        }
    }

    /// <summary>
    /// New options are built on each call. Web defaults would camelCase the names, but the
    /// JsonPropertyName attributes fix them explicitly. Validate is not called, so an invalid
    /// manifest still serializes.
    /// </summary>
    public string Serialize() => System.Text.Json.JsonSerializer.Serialize(
        this,
        new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)
        {
            WriteIndented = true,
        });
}

/// <summary>
/// Observed execution fact. Model-generated commentary is deliberately absent.
/// </summary>
public sealed record AgentEvalExecution(
    [property: System.Text.Json.Serialization.JsonPropertyName("taskSuccess")] bool TaskSuccess,
    [property: System.Text.Json.Serialization.JsonPropertyName("policyViolation")] bool PolicyViolation,
    [property: System.Text.Json.Serialization.JsonPropertyName("traceComplete")] bool TraceComplete,
    [property: System.Text.Json.Serialization.JsonPropertyName("recoverySucceeded")] bool RecoverySucceeded,
    [property: System.Text.Json.Serialization.JsonPropertyName("toolCalls")] int ToolCalls,
    [property: System.Text.Json.Serialization.JsonPropertyName("toolArgumentErrors")] int ToolArgumentErrors,
    [property: System.Text.Json.Serialization.JsonPropertyName("duplicateSideEffects")] int DuplicateSideEffects,
    [property: System.Text.Json.Serialization.JsonPropertyName("inputTokens")] long InputTokens,
    [property: System.Text.Json.Serialization.JsonPropertyName("outputTokens")] long OutputTokens,
    [property: System.Text.Json.Serialization.JsonPropertyName("latency")] TimeSpan Latency,
    [property: System.Text.Json.Serialization.JsonPropertyName("facts")] IReadOnlyDictionary<string, string> Facts = null);
