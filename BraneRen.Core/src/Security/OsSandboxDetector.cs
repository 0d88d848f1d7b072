/*
 * Detects which OS sandbox mechanism the current platform offers and decides whether a policy's
 * isolation demands can be met, refusing when they cannot. Detect decides by operating system and
 * by whether a fixed executable path exists. Authorize runs Detect on every call and checks
 * availability, then filesystem, then network, returning the first failing reason.
 */
namespace BraneRen.Core.Security;

public static class OsSandboxDetector
{
    public static OsSandboxCapabilities Detect()
    {
        // Windows reports available but enforcing neither filesystem nor network, so Authorize
        // allows RequireIsolation alone but refuses any filesystem or network requirement.
        if (OperatingSystem.IsWindows())
        {
            return new OsSandboxCapabilities(
                OsSandboxKind.WindowsJobObject,
                Available: true,
                EnforcesFilesystem: false,
                EnforcesNetwork: false,
                Reason: "Windows Job Object adapter is available; AppContainer filesystem/network policy is host-configured",
                RequiresLowConfidenceOptIn: true);
        }

        if (OperatingSystem.IsLinux())
        {
            // Only these two fixed paths are checked; a bwrap installed elsewhere on PATH is
            // reported as not installed.
            var bwrap = File.Exists("/usr/bin/bwrap") || File.Exists("/bin/bwrap");
            return new OsSandboxCapabilities(
                OsSandboxKind.Bubblewrap,
                Available: bwrap,
                EnforcesFilesystem: bwrap,
                EnforcesNetwork: bwrap,
                Reason: bwrap ? "bubblewrap detected" : "bubblewrap is not installed",
                RequiresLowConfidenceOptIn: false);
        }

        if (OperatingSystem.IsMacOS())
        {
            var sandboxExec = File.Exists("/usr/bin/sandbox-exec");
            return new OsSandboxCapabilities(
                OsSandboxKind.SandboxExec,
                Available: sandboxExec,
                EnforcesFilesystem: sandboxExec,
                EnforcesNetwork: sandboxExec,
                Reason: sandboxExec ? "sandbox-exec detected" : "sandbox-exec is not installed",
                RequiresLowConfidenceOptIn: false);
        }

        return new OsSandboxCapabilities(
            OsSandboxKind.None,
            Available: false,
            EnforcesFilesystem: false,
            EnforcesNetwork: false,
            Reason: "unsupported operating system",
            RequiresLowConfidenceOptIn: false);
    }

    public static (bool Allowed, string Reason) Authorize(OsSandboxPolicy policy)
    {
        // When RequireIsolation is false, the filesystem and network flags are not consulted, so
        // RequireNetworkIsolation set on its own is allowed.
        if (!policy.RequireIsolation)
        {
            return (true, "isolation_not_required");
        }

        // Detection reruns on each call, so the file checks are repeated and reflect the current
        // state of the machine.
        var capabilities = Detect();
        if (!capabilities.Available)
        {
            return (false, "os_sandbox_unavailable_fail_closed");
        }

        if (policy.RequireFilesystemIsolation && !capabilities.EnforcesFilesystem)
        {
            return (false, "os_filesystem_sandbox_unavailable_fail_closed");
        }

        if (policy.RequireNetworkIsolation && !capabilities.EnforcesNetwork)
        {
            return (false, "os_network_sandbox_unavailable_fail_closed");
        }

        return (true, "os_sandbox_available");
    }
}
