/*
 * Exposes the license key, server URL and device id, each of which is nullable.
 */
namespace BraneRen.Core.Configuration;

public interface IAgentConfigProvider
{
    string? LicenseKey { get; }
    string? ServerUrl { get; }
    string? DeviceId { get; }
}
