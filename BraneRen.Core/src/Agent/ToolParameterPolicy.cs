using System.Text.RegularExpressions;

namespace BraneRen.Core.Agent;

/// <summary>
/// Validates tool parameters against deterministic user-configured rules.
/// </summary>
public sealed class ToolParameterPolicy
{
    private readonly object _gate = new();
    private readonly Dictionary<string, ToolPolicyDecision> _defaults = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<ToolParameterPolicyRule> _rules = [];

    /// <summary>Sets the fallback decision for a tool with no matching explicit parameter rule.</summary>
    /// <param name="toolName">Tool name, optionally terminated with <c>*</c>.</param>
    /// <param name="decision">Fallback decision.</param>
    public void SetDefault(string toolName, ToolPolicyDecision decision)
    {
        ValidateToolName(toolName);
        lock (_gate)
        {
            _defaults[toolName] = decision;
        }
    }

    /// <summary>Adds a user-configured parameter policy rule.</summary>
    /// <param name="rule">Rule to add.</param>
    public void AddRule(ToolParameterPolicyRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        ValidateToolName(rule.ToolName);
        if (string.IsNullOrWhiteSpace(rule.ParameterName))
        {
            throw new ArgumentException("ParameterName is required.", nameof(rule));
        }
        if (rule.MatchKind != ToolParameterMatchKind.Any && string.IsNullOrWhiteSpace(rule.Pattern))
        {
            throw new ArgumentException("Pattern is required for this match kind.", nameof(rule));
        }

        lock (_gate)
        {
            _rules.Add(rule);
        }
    }

    /// <summary>Evaluates a tool invocation against all configured rules.</summary>
    /// <param name="toolName">Tool name.</param>
    /// <param name="parameters">Normalized tool parameters.</param>
    /// <param name="workingDirectory">Base directory for relative path patterns.</param>
    /// <returns>Fail-closed precedence decision: deny, ask, allow.</returns>
    public ToolPolicyEvaluation Evaluate(
        string toolName,
        IReadOnlyDictionary<string, object?> parameters,
        string? workingDirectory = null)
    {
        ValidateToolName(toolName);
        ArgumentNullException.ThrowIfNull(parameters);

        ToolPolicyDecision defaultDecision;
        List<ToolParameterPolicyRule> toolRules;
        lock (_gate)
        {
            // With no default set for the tool, the fallback is Allow. An exact name (ignoring case)
            // wins over a wildcard name; among wildcards the longest prefix wins.
            defaultDecision = _defaults.TryGetValue(toolName, out var configured) ? configured
                : _defaults.Where(d => NameMatches(d.Key, toolName)).OrderByDescending(d => d.Key.Length)
                    .Select(d => (ToolPolicyDecision?)d.Value).FirstOrDefault() ?? ToolPolicyDecision.Allow;
            // Copy the matching rules while holding the lock, so that regex and filesystem
            // matching run outside it. Rules added later do not affect this evaluation.
            toolRules = _rules.Where(r => NameMatches(r.ToolName, toolName)).ToList();
        }

        var matchedRules = toolRules
            .Where(rule =>
            {
                // When the parameter is absent, this yields a default pair with a null Key, and
                // the rule is skipped. If several keys differ only by case, the first one supplied
                // is used.
                var supplied = parameters.FirstOrDefault(pair =>
                    string.Equals(pair.Key, rule.ParameterName, StringComparison.OrdinalIgnoreCase));
                return !string.IsNullOrEmpty(supplied.Key) && Matches(rule, supplied.Value, workingDirectory);
            })
            .ToList();

        // Precedence is Deny over Ask over Allow. Any matched Allow rule overrides a configured
        // Deny default. The default applies only when no rule matched.
        var decision = matchedRules.Any(r => r.Decision == ToolPolicyDecision.Deny)
            ? ToolPolicyDecision.Deny
            : matchedRules.Any(r => r.Decision == ToolPolicyDecision.Ask)
                ? ToolPolicyDecision.Ask
                : matchedRules.Count > 0 ? ToolPolicyDecision.Allow : defaultDecision;
        // Blank rule reasons are dropped. If every matched rule's reason is blank, the generic
        // message below is used.
        var reason = matchedRules.Count > 0
            ? string.Join("; ", matchedRules.Select(r => r.Reason).Where(r => !string.IsNullOrWhiteSpace(r)))
            : $"No parameter rule matched; default decision is {defaultDecision}.";
        if (string.IsNullOrWhiteSpace(reason))
        {
            reason = $"Parameter policy decision: {decision}.";
        }

        return new ToolPolicyEvaluation(decision, reason, matchedRules);
    }

    private static bool Matches(ToolParameterPolicyRule rule, object? value, string? workingDirectory)
    {
        // A null value becomes the empty string. Non-string values are compared through ToString.
        var text = value?.ToString() ?? string.Empty;
        return rule.MatchKind switch
        {
            ToolParameterMatchKind.Any => true,
            ToolParameterMatchKind.Equals => string.Equals(text, rule.Pattern, StringComparison.OrdinalIgnoreCase),
            ToolParameterMatchKind.Prefix => text.StartsWith(rule.Pattern!, StringComparison.OrdinalIgnoreCase),
            ToolParameterMatchKind.Regex => Regex.IsMatch(text, rule.Pattern!, RegexOptions.CultureInvariant),
            ToolParameterMatchKind.PathWithin => IsPathWithin(text, rule.Pattern ?? workingDirectory),
            ToolParameterMatchKind.PathOutside => !IsPathWithin(text, rule.Pattern ?? workingDirectory),
            ToolParameterMatchKind.NetworkHost => IsNetworkHostAllowed(text, rule.Pattern!),
            _ => false
        };
    }

    private static bool IsPathWithin(string path, string? root)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        try
        {
            // The trailing separator is trimmed so that "/w/" and "/w" compare the same. Appending
            // it back below keeps "/w2/x" from passing as inside "/w".
            var rootFull = ResolveFinalPath(Path.GetFullPath(root))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Relative paths are taken against the resolved root. Both sides go through link
            // resolution before they are compared.
            var targetFull = ResolveFinalPath(Path.GetFullPath(
                Path.IsPathRooted(path) ? path : Path.Combine(rootFull, path)));
            return string.Equals(targetFull, rootFull, StringComparison.OrdinalIgnoreCase)
                || targetFull.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static bool IsNetworkHostAllowed(string value, string pattern)
    {
        // Only absolute http and https URLs can match. Any other scheme, and any unparsable text,
        // returns false.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        // The trailing root dot is removed on both sides, so "example.com." equals "example.com".
        var host = uri.Host.TrimEnd('.');
        var normalizedPattern = pattern.Trim().TrimEnd('.');
        // A pattern without "*." needs an exact host. "*.example.com" matches "api.example.com"
        // but not "example.com" or "badexample.com".
        if (!normalizedPattern.StartsWith("*.", StringComparison.Ordinal))
        {
            return string.Equals(host, normalizedPattern, StringComparison.OrdinalIgnoreCase);
        }

        var suffix = normalizedPattern[1..]; // ".example.com" — strict suffix match only.
        return host.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Resolve a path to its final destination through any symlink or mount-point components.</summary>
    /// <param name="path">Absolute, normalized path (possibly nonexistent).</param>
    /// <remarks>
    /// <para><b>Bypass closed:</b> before symlinks were walked, a lexical check would accept a path like
    /// <c>work/escape/etc/passwd</c> where <c>escape</c> is a symlink to <c>/</c> — a textual
    /// <c>StartsWith(root)</c> passes, but the actual filesystem target escapes the workspace. Resolving
    /// the final target through <see cref="FileSystemInfo.ResolveLinkTarget"/> closes the hole.</para>
    /// <para>Walks up from the longest existing ancestor (file or directory), resolves its link target,
    /// and re-composes the leaf components on top of the resolved root.</para>
    /// <para>Bounded to 16 hops to prevent symlink loops or any future filesystem hardening errors from
    /// producing unbounded recursion.</para>
    /// </remarks>
    private static string ResolveFinalPath(string path)
    {
        var current = path;
        // Each hop resolves one existing ancestor and re-applies the tail. The loop stops once an
        // ancestor is not a link. After 16 hops, the last composed path is returned as is.
        for (var hop = 0; hop < 16; hop++)
        {
            // Find the deepest existing ancestor — could be the file itself, its parent, or higher up.
            var existing = current;
            while (!File.Exists(existing) && !Directory.Exists(existing))
            {
                var parent = Path.GetDirectoryName(existing);
                // GetDirectoryName returns null at a filesystem root, which ends the walk there.
                if (string.IsNullOrWhiteSpace(parent) || string.Equals(parent, existing, StringComparison.Ordinal))
                {
                    break; // Walked off the top of the filesystem.
                }
                existing = parent;
            }

            // Check the existing entry and each of its ancestors, so a link anywhere on the path is found.
            FileSystemInfo? target = null;
            var linked = existing;
            while (true)
            {
                FileSystemInfo info = File.Exists(linked)
                    ? new FileInfo(linked)
                    : new DirectoryInfo(linked);
                target = info.ResolveLinkTarget(returnFinalTarget: true);
                if (target is not null)
                {
                    break;
                }
                var up = Path.GetDirectoryName(linked);
                if (string.IsNullOrWhiteSpace(up) || string.Equals(up, linked, StringComparison.Ordinal))
                {
                    break;
                }
                linked = up;
            }
            if (target is null)
            {
                return current; // No symlink, nothing to resolve.
            }
            existing = linked;

            // Example: current "/w/a/new.txt", existing "/w/a", and "/w/a" links to "/d/a". The
            // tail is "new.txt", and the next hop checks "/d/a/new.txt".
            var tail = current.Length > existing.Length
                ? current[existing.Length..].TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                : string.Empty;
            current = Path.GetFullPath(string.IsNullOrEmpty(tail) ? target.FullName : Path.Combine(target.FullName, tail));
        }

        return current;
    }

    /// <summary>A name ending in <c>*</c> matches every tool name that starts with the rest.</summary>
    private static bool NameMatches(string configuredName, string toolName) => configuredName.EndsWith('*')
        ? toolName.StartsWith(configuredName[..^1], StringComparison.OrdinalIgnoreCase)
        : string.Equals(configuredName, toolName, StringComparison.OrdinalIgnoreCase);

    private static void ValidateToolName(string toolName)
    {
        if (string.IsNullOrWhiteSpace(toolName))
        {
            throw new ArgumentException("Tool name is required.", nameof(toolName));
        }
    }
}
