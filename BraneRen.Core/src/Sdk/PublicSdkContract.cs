/*
 * Negotiates the daemon protocol version for SDK clients. A request is compatible when it names a
 * supported version or names none, and the reply always selects CurrentProtocolVersion.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraneRen.Core.Sdk;

// The first public SDK version supports a single protocol version.
public static class PublicSdkContract
{
    public const string CurrentProtocolVersion = "braneren.daemon/v1";
    public const string CompatibilityPolicyVersion = "compatibility/v1";

    /// <summary>
    /// Ordinal comparison makes matching exact and case-sensitive, so "BraneRen.daemon/v1" is not
    /// accepted.
    /// </summary>
    public static readonly IReadOnlySet<string> SupportedProtocolVersions = new HashSet<string>(StringComparer.Ordinal)
    {
        CurrentProtocolVersion,
    };

    public static SdkCompatibilityResult Negotiate(string? requestedVersion)
    {
        // A null or blank request is treated as compatible.
        if (string.IsNullOrWhiteSpace(requestedVersion) || SupportedProtocolVersions.Contains(requestedVersion))
        {
            return new(true, CurrentProtocolVersion, "compatible", ["v1"]);
        }

        // The refusal still reports the current version and the supported majors, so the client
        // sees what the daemon offers.
        return new(false, CurrentProtocolVersion, "unsupported_protocol_version", ["v1"]);
    }
}

public sealed record SdkCompatibilityResult(
    bool Compatible,
    string SelectedVersion,
    string Code,
    IReadOnlyList<string> SupportedMajorVersions);
