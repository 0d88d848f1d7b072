/*
 * Resolves a reference string to a nullable secret value.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace BraneRen.Core.Evaluation;

public interface IBraneRenTraceSecretProvider
{
    string? Resolve(string reference);
}
