using System.Text.Json;

namespace BraneRen.Core.Remote;

/// <summary>
/// JSON control frames and binary data frames are versioned so the PC and controller cannot silently disagree after upgrade.
/// </summary>
public static class RemoteProtocol
{
    public const int Version = 1;
    /// <summary>
    /// A 1 MiB payload cap, one eighth of the 8 MiB frame cap.
    /// </summary>
    public const int MaxPayloadBytes = 1024 * 1024;
    public const int MaxFrameBytes = 8 * 1024 * 1024;
    public const int MaxEventBatchBytes = 2 * 1024 * 1024;
    public const string BasePath = "/api/v1/client/remote";
    public const string DeviceIdHeader = "X-Remote-Device-Id";
    public const string DeviceCredentialHeader = "X-Remote-Device-Credential";
    /// <summary>
    /// These are the only kinds the credential store accepts; each names its file, as in
    /// remote-pc.bin.
    /// </summary>
    public const string Pc = "pc";
    public const string Controller = "controller";

    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);
}
