using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraneRen.Core.Configuration;

/// <summary>
/// Application client configuration, persisted by <see cref="ConfigService"/>.
/// </summary>
public class ClientConfig
{
    // ============================================
    // Network and service configuration
    // ============================================

    /// <summary>
    /// Server URL used by packaged client builds. It is intentionally an application
    /// default, not an end-user configuration field.
    /// </summary>
    public const string ProductionServerUrl = "https://control-plane.example:8443";

    /// <summary>Local development control-plane URL used only when explicitly requested.</summary>
    public const string LocalDevServerUrl = "http://127.0.0.1:5095";

    /// <summary>
    /// Stable transport/session license key. Earlier account-based builds may leave
    /// this empty and rely on the device fingerprint at registration time. Released
    /// schema: every field (except the recognized <c>licenseKeyProtected</c>
    /// credential envelope) is camelCase and deserialization tolerates unknown
    /// properties, so future producers/consumers can add optional fields without
    /// breaking older builds.
    /// </summary>
    public string LicenseKey { get; set; } = "";

    /// <summary>
    /// Opaque DPAPI envelope used only at rest, independent of the plaintext
    /// account credential in <see cref="LicenseKey"/>.
    /// </summary>
    [JsonPropertyName("licenseKeyProtected")]
    public string? ProtectedLicenseKey { get; set; }

    /// <summary>
    /// Stable hardware device ID. Generated and persisted during account login.
    /// Legacy configs may not have this field.
    /// </summary>
    public string? DeviceId { get; set; }

    /// <summary>
    /// Device display name. Optional, can be auto-detected from hardware.
    /// </summary>
    public string? DeviceName { get; set; }

    /// <summary>User-facing name entered during account onboarding.</summary>
    public string? DisplayName { get; set; }

    /// <summary>Selected avatar palette colour.</summary>
    public int AvatarColorIndex { get; set; }

    /// <summary>Optional local avatar image path.</summary>
    public string? AvatarImagePath { get; set; }

    /// <summary>
    /// Last account email the user signed in with. Persisted so the next
    /// launch can pre-fill the login form. Optional; absent for licence-key
    /// sign-in users.
    /// </summary>
    public string? AccountEmail { get; set; }

    /// <summary>
    /// Per-workspace assistant roster, keyed by the opaque workspace ID chosen by the
    /// UI that owns the container. Absence is the authoritative baseline; invalid
    /// roster content must be rejected at service boundaries rather than trimmed here.
    /// </summary>
    public Dictionary<string, WorkspaceAssistantProfile>? AssistantProfiles { get; set; }

    /// <summary>
    /// Tenant / organization this device is bound to (set server-side, echoed by the client).
    /// </summary>
    public string? TenantId { get; set; }

    /// <summary>
    /// Client type identifier sent as the 'client' field in the /ws/token handshake.
    /// Defaults to "daemon" (for this background daemon). Advanced users can override via
    /// config to use other values such as "admin" for the management console. Server uses
    /// this to match the license key policy. No UI selection; edit config JSON if needed.
    /// </summary>
    public string? AnalyticsClientType { get; set; }

    /// <summary>
    /// HTTP control-plane URL taken from the BRANEREN_SERVER_URL environment variable,
    /// otherwise the packaged default.
    /// </summary>
    public string EffectiveServerUrl
    {
        get
        {
            // The variable is read on every access, so the value is not cached with the rest of
            // the config. Being a public getter without JsonIgnore, it is also written to the file
            // as effectiveServerUrl and ignored when read back, since there is no setter.
            var environmentUrl = Environment.GetEnvironmentVariable("BRANEREN_SERVER_URL");
            if (!string.IsNullOrWhiteSpace(environmentUrl))
            {
                // TrimEnd removes every trailing slash, so a value ending in two slashes loses
                // both; surrounding whitespace is not trimmed. A whitespace-only variable is
                // ignored and the packaged default is used.
                return environmentUrl.TrimEnd('/');
            }

            // The environment variable is the only override; no stored field feeds this value.
            return ProductionServerUrl;
        }
    }

    /// <summary>
    /// gRPC host address (Script only, if null then uses Server from standard config).
    /// </summary>
    public string? GrpcHost { get; set; }

    /// <summary>
    /// gRPC port (Script only, defaults to 50051).
    /// </summary>
    public int GrpcPort { get; set; }

    /// <summary>
    /// Managed OpenClaw Web Config port. This distinct local loopback endpoint must not reuse the
    /// desktop UI port because that service is a singleton and would preflight-close the other.
    /// </summary>
    public int BotWebConfigPort { get; set; }

    /// <summary>
    /// Enable heartbeat monitoring.
    /// </summary>
    public bool EnableHeartbeat { get; set; } = true;

    /// <summary>
    /// Heartbeat interval in seconds.
    /// </summary>
    public int HeartbeatIntervalSeconds { get; set; } = 35;

    /// <summary>
    /// Maximum reconnection attempts. 0 = infinite.
    /// </summary>
    public int MaxReconnectAttempts { get; set; } = 0;

    /// <summary>
    /// Reconnection delay in seconds.
    /// </summary>
    public int ReconnectDelaySeconds { get; set; } = 5;

    /// <summary>Feishu related configurations.</summary>
    public FeishuConfig? Feishu { get; set; }

    /// <summary>Bot (ChatWindow / OpenClaw) configuration.</summary>
    public BotConfig? Bot { get; set; }

    /// <summary>
    /// Plugin Hub runtime mode.
    /// </summary>
    public string? McpHubMode { get; set; }

    /// <summary>
    /// Plugin Hub URL used by the local Pilot/MCP Hub compatibility bridge to call
    /// into a Plugin Hub control interface. Null by default, so it does not call
    /// HTTP. Set the value in AgentConfig.json; no environment variable override
    /// is provided.
    /// Example: http://127.0.0.1:8081
    /// </summary>
    public string? McpHubUrl { get; set; }

    /// <summary>
    /// Default LocalHttp port. If the port is occupied, it is automatically
    /// scanned, skipping reserved/system commonly used ports.
    /// </summary>
    public int McpHubPort { get; set; } = 8085;

    /// <summary>
    /// SQLite data path. Script uses baseDir + db_path; default McpHub/products.db.
    /// </summary>
    public string? DbPath { get; set; }

    /// <summary>
    /// Trace storage path. Script uses baseDir + trace_directory; default empty → baseDir/Trace.
    /// Supports per-license Trace segregation by including license subfolder in path.
    /// Example: "D:/Trace/{licenseKey}" or empty for default.
    /// </summary>
    public string? TraceDirectory { get; set; }

    /// <summary>
    /// LangGraph agent checkpoint storage path. Empty means EnterpriseAgent/LangGraph.
    /// </summary>
    public string? AgentCheckpointDirectory { get; set; }

    /// <summary>
    /// Required application-level key for encrypting LangGraph checkpoint snapshots and channel
    /// values. This is independent of logical StoreKey values, whose metadata remains queryable.
    /// </summary>
    public string? AgentCheckpointEncryptionKey { get; set; }

    /// <summary>Maximum assistant-worker runs that may execute concurrently across all tenants.</summary>
    public int AgentSchedulerMaxConcurrent { get; set; } = 1;

    /// <summary>Maximum concurrent runs for one tenant, subordinate to the global limit.</summary>
    public int AgentSchedulerPerTenantConcurrent { get; set; } = 1;

    /// <summary>Directory for durable assistant-run scheduler and dead-letter records.</summary>
    public string? AgentSchedulerDirectory { get; set; }

    /// <summary>
    /// HMAC key used to sign the DNS-visible outbound trace continuation baggage item.
    /// It is intentionally cluster/license tenant-scoped; without it the receiver ignores the
    /// value rather than guessing which of multiple local tenants originated it.
    /// </summary>
    public string? TraceContinuationSigningKey { get; set; }

    /// <summary>Opaque key generation identifier embedded in newly signed W3C baggage.</summary>
    public string? TraceContinuationSigningKeyVersion { get; set; }

    /// <summary>
    /// Retained verification keys for rolling outbound-boundary rotation. Acceptance is bounded to
    /// five minutes total (three minutes old plus two minutes future); compromise still requires
    /// moving every accepting boundary to a new active key.
    /// </summary>
    public Dictionary<string, string>? TraceContinuationSigningKeyRing { get; set; }

    /// <summary>
    /// Trace retention in days. Whole-store maintenance applies this to the final local
    /// boundary and optional remote object, then removes unreferenced blobs. 0 = unlimited.
    /// </summary>
    public int TraceRetentionDays { get; set; }

    /// <summary>
    /// Maximum local Trace SQLite file size. Oldest terminal Trace metadata is pruned after the
    /// configured retention period has been satisfied. 0/empty = unlimited.
    /// </summary>
    public long TraceMaxBytes { get; set; }

    /// <summary>
    /// Periodic local Trace maintenance interval. While WAL has frames and readers are idle the
    /// pass uses a non-blocking TRUNCATE checkpoint, then VACUUMs only pages reusable without
    /// relocation. Owned connection read transactions prevent concurrent SQLite image rewrites.
    /// Expired encrypted blob payloads and unreferenced content files are then reclaimed.
    /// </summary>
    public int TraceMaintenanceIntervalMinutes { get; set; } = 60;

    /// <summary>
    /// Compacts retained evidence at both the canonical local boundary and, where a
    /// CAS is injected, after retention copies ready immutable Trace/Capability blobs.
    /// Orphan removal independently checks object existence instead of database size.
    /// </summary>
    public bool TraceCompactionEnabled { get; set; } = true;

    /// <summary>
    /// Fail-fast writer-start minimum for the Trace volume, rejecting multibyte records
    /// and bounding the intentionally sticky durable health transition. 0 disables the
    /// new guard and retains the legacy I/O exception path. Computed checked bytes only
    /// release the Trace mutation gate after allowed-root, target-boundary, and live
    /// ancestor-directory proof-audit success; denial remains closed.
    /// </summary>
    public long TraceHealthMinFreeBytes { get; set; } = 16 * 1024 * 1024;

    /// <summary>
    /// Tenant identifier attached to new Trace spans and managed-object names.
    /// Empty preserves the historical single-tenant local/remote behavior.
    /// </summary>
    public string? TraceTenantId { get; set; }

    /// <summary>
    /// Per-tenant local Trace SQLite quota in bytes. When both this and
    /// <see cref="TraceTenantId"/> are configured, the quota takes precedence over
    /// the global cap for that tenant. Missing entries use the global cap.
    /// </summary>
    public Dictionary<string, long>? TraceTenantQuotaBytes { get; set; }

    /// <summary>
    /// Per-tenant Trace retention in days. Missing entries use
    /// <see cref="TraceRetentionDays"/>.
    /// </summary>
    public Dictionary<string, int>? TraceTenantRetentionDays { get; set; }

    /// <summary>Artifact retention in days; 0 retains indefinitely.</summary>
    public int ArtifactRetentionDays { get; set; }

    /// <summary>
    /// Maximum total Artifact bytes. Oldest large-output records are pruned after retention
    /// expires; immutable content-addressed blobs without live references are then removed.
    /// </summary>
    public long ArtifactMaxBytes { get; set; }

    /// <summary>
    /// Per-tenant Artifact quota in bytes. When both this and
    /// <see cref="TraceTenantId"/> are configured, the quota takes precedence over
    /// the global Artifact cap for that tenant. Missing entries use the global cap.
    /// </summary>
    public Dictionary<string, long>? ArtifactTenantQuotaBytes { get; set; }

    /// <summary>Periodic Artifact retention/orphan cleanup interval.</summary>
    public int ArtifactMaintenanceIntervalMinutes { get; set; } = 60;

    /// <summary>
    /// Leadership leasing is off by default; when enabled, a lease lasts 60 seconds unless
    /// configured otherwise.
    /// </summary>
    public bool TraceLeaderLeaseEnabled { get; set; }
    public string? TraceLeaderLeaseOwnerId { get; set; }
    public int TraceLeaderLeaseDurationSeconds { get; set; } = 60;

    /// <summary>
    /// Process-wide backend selector for remote Trace leadership. Empty selects Redis
    /// when a Redis connection is configured and otherwise preserves the legacy S3 lease.
    /// </summary>
    public string? TraceLeaderLeaseBackend { get; set; }
    /// <summary>
    /// The Redis connection has no default; the key prefix below always has one, so an absent
    /// property still yields it.
    /// </summary>
    public string? TraceRedisConnectionString { get; set; }
    public string TraceRedisKeyPrefix { get; set; } = "braneren:trace-leader";

    /// <summary>
    /// Requires a verified Control-Plane identity for production HTTP and WebSocket requests.
    /// Explicit certification signs requests with the shared secret until issuer discovery is configured.
    /// </summary>
    public bool TenantIdentityRequired { get; set; }
    public string? TenantOidcIssuer { get; set; }
    public string? TenantOidcAudience { get; set; }
    /// <summary>Trusted HTTPS JWKS endpoint. The path remains absolute through Tenancy.</summary>
    public string? TenantOidcJwksUri { get; set; }
    /// <summary>
    /// Kept as plain text in the file like the other secrets in this class; only the licence key
    /// gets an envelope.
    /// </summary>
    public string? TenantOidcSharedSecret { get; set; }
    /// <summary>
    /// The tenant is read from the tenant_id claim unless another claim name is set.
    /// </summary>
    public string TenantOidcTenantClaim { get; set; } = "tenant_id";
    /// <summary>
    /// Defaults allow 30 seconds of clock skew and cache signing keys for 300 seconds, i.e. 5
    /// minutes.
    /// </summary>
    public int TenantIdentityClockSkewSeconds { get; set; } = 30;
    public int TenantIdentityKeyCacheSeconds { get; set; } = 300;

    public string? PluginMarketplaceRoot { get; set; }
    /// <summary>
    /// Also stored in plain text alongside the marketplace root and key ID, none of which have
    /// defaults.
    /// </summary>
    public string? PluginMarketplaceSigningKey { get; set; }
    public string? PluginMarketplaceKeyId { get; set; }
    /// <summary>
    /// Protected DNS-independent Data Plane prefix used for signed Catalog artifact
    /// handoffs. Enabling it stores deliberately bounded projection heads in the active
    /// Data Plane's fenced global snapshot, while campaign/patch claims and signed
    /// immutable artifacts remain file-backed.
    /// </summary>
    public string? PluginMarketplaceUrlPrefix { get; set; }
    public bool OsSandboxRequireIsolation { get; set; }

    public string? ProductionNodeId { get; set; }
    /// <summary>
    /// Nodes default to the DataPlane role.
    /// </summary>
    public string ProductionNodeRole { get; set; } = "DataPlane";
    public bool ProductionHaEnabled { get; set; }
    /// <summary>
    /// With HA enabled, at least two healthy nodes are expected by default, and a node is
    /// considered timed out after 30 seconds without a heartbeat.
    /// </summary>
    public int ProductionMinimumHealthyNodes { get; set; } = 2;
    public int ProductionHeartbeatTimeoutSeconds { get; set; } = 30;
    public string ProductionHaKeyPrefix { get; set; } = "braneren:production-ha";

    /// <summary>
    /// Failure-domain/datacenter identifier supplied by the deployment substrate. The client does
    /// not infer this from process/container names because those names are advisory diagnostics.
    /// </summary>
    public string? ProductionNodeRegion { get; set; }
    public bool ProductionHaRegistryRequired { get; set; }
    /// <summary>
    /// 300 seconds is 5 minutes, ten times the default 30-second heartbeat timeout.
    /// </summary>
    public int ProductionHaLeaseDurationSeconds { get; set; } = 300;

    /// <summary>Required active-node consistent SQLite backup target for production deployment.</summary>
    public string? ProductionBackupDirectory { get; set; }

    /// <summary>Optional independent destination supplied by the deployment manifest.</summary>
    public string? ProductionBackupReplicaDirectory { get; set; }

    /// <summary>Owner-only HTTPS backup-copy endpoint for an independent fault domain.</summary>
    public string? ProductionBackupReplicationEndpoint { get; set; }

    /// <summary>Bearer credential for the backup-copy endpoint; resolved by the host secret store.</summary>
    public string? ProductionBackupReplicationToken { get; set; }

    /// <summary>If true, archive and endpoint readiness failures quiesce all mutation paths.</summary>
    public bool ProductionBackupReplicationRequired { get; set; }
    public int ProductionBackupIntervalMinutes { get; set; } = 60;
    /// <summary>
    /// Hourly backups with 24 retained cover 24 × 60 minutes, i.e. one day of history.
    /// </summary>
    public int ProductionBackupRetentionCount { get; set; } = 24;
    /// <summary>
    /// Zero by default, so no maximum backup age is set unless configured.
    /// </summary>
    public int ProductionBackupMaximumAgeHours { get; set; }

    /// <summary>Externally declared recovery objectives used by the durable backup evaluator.</summary>
    public TimeSpan ProductionTargetRpo { get; set; }
    /// <summary>
    /// TimeSpan is read and written as a string such as 01:30:00; both objectives default to zero.
    /// </summary>
    public TimeSpan ProductionTargetRto { get; set; }

    /// <summary>Tamper-evident audit log destination supplied by deployment manifest.</summary>
    public string? ProductionAuditPath { get; set; }
    /// <summary>
    /// Audit records are kept for 365 days by default, about one year.
    /// </summary>
    public int ProductionAuditRetentionDays { get; set; } = 365;

    /// <summary>Required OTLP HTTP destination and optional owner-only credentials.</summary>
    public bool ProductionTelemetryRequired { get; set; }
    public string? ProductionTelemetryEndpoint { get; set; }
    public string? ProductionTelemetryHeaders { get; set; }

    /// <summary>Required bearer-token HTTPS webhook for alert delivery confirmation.</summary>
    public string? ProductionAlertWebhookEndpoint { get; set; }
    public string? ProductionAlertWebhookToken { get; set; }
    public bool ProductionAlertWebhookRequired { get; set; }

    /// <summary>Positive token quota. Zero disables enforcement for development tenants.</summary>
    public long ProductionDailyTokenQuota { get; set; }

    /// <summary>Positive informational CNY quota. Zero disables enforcement.</summary>
    public decimal ProductionDailyCostQuotaCny { get; set; }

    /// <summary>
    /// Enable streaming responses from LLM provider.
    /// Streaming is enabled automatically only for chat/coding tasks with local tools.
    /// Approval, sandbox, plugin, and event contracts remain protocol-compatible.
    /// </summary>
    public bool EnableStreaming { get; set; } = true;

    /// <summary>
    /// Enable local response caching (first priority before any stream).
    /// </summary>
    public bool EnableCache { get; set; } = true;

    /// <summary>
    /// Enable debug mode with verbose logging.
    /// Always returns false - only controlled by license key type.
    /// </summary>
    public bool EnableDebugMode => false;

    // ============================================
    // Agent configuration
    // ============================================

    /// <summary>
    /// One license owns one client instance. License credentials authenticate the attached
    /// tenant; BusinessCode is deprecated local metadata and never selects an alternate runtime.
    /// </summary>
    public string? BusinessCode { get; set; }

    /// <summary>
    /// Legacy module ID. Kept for backward compatibility only. New code should not use this.
    /// </summary>
    public string? ModuleId { get; set; }

    /// <summary>
    /// Enabled module list (modular atomic capabilities), e.g. ["core", "oa", "excel"].
    /// Determines which modules to load. Industry IDs still accepted for backward compat.
    /// </summary>
    public List<string>? EnabledModules { get; set; }

    /// <summary>
    /// Whitelisted workspace paths accessible by Agent tools.
    /// </summary>
    public List<string>? WorkspacePaths { get; set; }

    /// <summary>
    /// Whitelisted domains for directExerciser tool (http/https only).
    /// </summary>
    public List<string>? AllowedDomains { get; set; }

    /// <summary>
    /// Blacklisted domains for directExerciser tool.
    /// </summary>
    public List<string>? BlockedDomains { get; set; }

    /// <summary>
    /// HTTP request timeout in seconds for directExerciser tool.
    /// </summary>
    public int HttpRequestTimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Maximum response body size in bytes for directExerciser tool.
    /// </summary>
    public long HttpResponseMaxSizeBytes { get; set; } = 10 * 1024 * 1024; // 10MB

    /// <summary>
    /// Enable the Viking memory subsystem.
    /// </summary>
    public bool VikingMemoryEnabled { get; set; } = true;

    /// <summary>
    /// Enable self-improving loop (decision/mistake/feedback index).
    /// </summary>
    public bool VikingMemoryEvolution { get; set; } = true;

    /// <summary>
    /// Enable nudge to indexer after complex tasks.
    /// </summary>
    public bool VikingMemoryNudge { get; set; } = true;

    /// <summary>
    /// Minimum hours between global indexer review passes shared by all assistant runs.
    /// </summary>
    public int VikingMemoryReviewIntervalHours { get; set; } = 24;

    /// <summary>
    /// Combine semantic and full-text retrieval rankings with Reciprocal Rank Fusion.
    /// Default lexical scoring remains deterministic and embedding-free.
    /// </summary>
    public bool VikingMemoryThinkingRetrieval { get; set; } = true;

    /// <summary>Bounded candidate depth consulted for each retrieval source.</summary>
    public int VikingMemoryThinkingCandidateLimit { get; set; } = 50;

    /// <summary>
    /// Optional external memory database directory. Empty keeps memory with other local data.
    /// Supports home/environment path expansion.
    /// </summary>
    public string? VikingMemoryDirectory { get; set; }

    /// <summary>
    /// Optional model override for the internal memory indexer.
    /// </summary>
    public string? VikingMemoryModel { get; set; }

    /// <summary>Days of raw task files to retain for review/retry before cleanup; 0 disables pruning.</summary>
    public int VikingMemoryTaskPayloadRetentionDays { get; set; } = 30;

    /// <summary>Optional OpenAI-compatible embedding endpoint. Local service URLs do not require API key.</summary>
    public string? VikingMemoryEmbeddingEndpoint { get; set; }

    /// <summary>Environment variable containing the embedding bearer token.</summary>
    public string? VikingMemoryEmbeddingApiKeyEnvironmentVariable { get; set; }

    /// <summary>Embedding model identifier.</summary>
    public string? VikingMemoryEmbeddingModel { get; set; }

    /// <summary>If known, reject embeddings with a different vector dimension.</summary>
    public int VikingMemoryEmbeddingDimension { get; set; }

    /// <summary>
    /// UI language. Null or empty defaults to zh-CN.
    /// Supported: zh-CN, en-US, ja-JP, ko-KR
    /// </summary>
    public string? Language { get; set; }

    /// <summary>
    /// Theme mode: "dark" (default) or "light".
    /// </summary>
    public string? ThemeMode { get; set; }

    /// <summary>
    /// Naive default display timezone used when <see cref="TimezoneFollowSystem"/>
    /// is false (or as the fallback when the system timezone cannot be resolved).
    /// Defaults to Asia/Shanghai.
    /// </summary>
    public string? DefaultTimezone { get; set; }

    /// <summary>
    /// When true, the client always displays and evaluates times in the machine's
    /// current local timezone, ignoring <see cref="DefaultTimezone"/>. Defaults to
    /// false so the explicit timezone selection persists across restarts.
    /// </summary>
    public bool TimezoneFollowSystem { get; set; }

    /// <summary>
    /// Effective timezone used by <see cref="Services.Agents.TimeTools"/>. Resolves to the
    /// machine's system timezone when <see cref="TimezoneFollowSystem"/> is enabled
    /// and a valid one is detected, otherwise falls back to
    /// <see cref="DefaultTimezone"/> (and finally Asia/Shanghai). Read-only;
    /// not persisted.
    /// </summary>
    [JsonIgnore]
    public string EffectiveTimezone
    {
        get
        {
            // Resolution order: the system zone when following the system, then DefaultTimezone,
            // then Asia/Shanghai.
            if (TimezoneFollowSystem)
            {
                // Only the two time-zone exceptions are caught; any other exception reaches the
                // caller of the getter.
                try
                {
                    // On Windows this is usually a Windows zone ID, while the fallbacks below are
                    // IANA names, so the returned string can be in either form.
                    var systemZoneId = TimeZoneInfo.Local.Id;
                    // A blank system ID falls through to the same fallbacks as a failed lookup.
                    if (!string.IsNullOrWhiteSpace(systemZoneId)) return systemZoneId;
                }
                catch (TimeZoneNotFoundException) { }
                catch (InvalidTimeZoneException) { }
            }

            // The stored value is returned as is, without checking that such a zone exists.
            if (!string.IsNullOrWhiteSpace(DefaultTimezone)) return DefaultTimezone;
            return "Asia/Shanghai";
        }
    }

    /// <summary>
    /// Automatically sign in with saved credentials when starting.
    /// Defaults to false for legacy (pre-flag) configs that have no such field.
    /// </summary>
    public bool AutoLogin { get; set; } = false;

    /// <summary>
    /// Remember the License Key (store in config file to skip input next time).
    /// Defaults to false for legacy (pre-flag) configs that have no such field.
    /// </summary>
    public bool RememberLicense { get; set; } = false;

    /// <summary>
    /// AgentDesktop process lifecycle mode. Controls whether the desktop process exits
    /// between tasks or remains resident as a daemon (used in "daemon" deployments).
    /// </summary>
    public DaemonLifecycle DaemonLifecycle { get; set; } = DaemonLifecycle.OnDemand;

    /// <summary>
    /// Persisted selection between chat-only and tool-enabled execution. Missing or invalid
    /// values normalize to <see cref="AgentWorkspaceModes.Chat"/>; the runtime never infers
    /// workspace mode from message text.
    /// </summary>
    [JsonConverter(typeof(AgentWorkspaceModeJsonConverter))]
    public string AgentWorkspaceMode { get; set; } = AgentWorkspaceModes.Chat;

    /// <summary>
    /// Automatically check for application updates on startup (default false).
    /// Only effective in dev/debug builds.
    /// </summary>
    public bool EnableAutoUpdateCheck { get; set; } = false;

    /// <summary>
    /// Hide step-level thinking tracks in the message bubble and show only the final
    /// answer. Defaults to false for legacy (pre-flag) configs that have no such field.
    /// </summary>
    public bool HideThinkingProcess { get; set; } = false;

    /// <summary>
    /// Base URL of the public SearXNG instance used by the autonomous web_search tool.
    /// Supports the {query} placeholder; null uses the built-in public endpoint, while
    /// an empty string disables automatic search.
    /// </summary>
    public string? SearXNGUrl { get; set; }
}

/// <summary>
/// Configuration for Desktop.exe Bot (ChatWindow main interface model calls and tools).
/// Persisted in ClientConfig.Bot field. Old configs without this field use the default values.
/// </summary>
public class BotConfig
{
    /// <summary>
    /// Whether to enable the global Bot configuration. Default false.
    /// </summary>
    public bool Enabled { get; set; } = false;

    /// <summary>
    /// Bot-specific model name. Empty string means inherit desktop-level model override or the fixed model ID from model center http:{ip}:29000 default configuration.
    /// </summary>
    public string Model { get; set; } = "";

    /// <summary>
    /// Normal Bot tools approval mode: "ask" or "auto". Empty string keeps legacy app-level auto approval for old configs.
    /// </summary>
    public string ToolApprovalMode { get; set; } = "ask";

    /// <summary>
    /// Maximum number of tool call rounds (DesktopFlow loop count).
    /// </summary>
    public int MaxSteps { get; set; }

    /// <summary>
    /// Incoming bot message debounce window in milliseconds.
    /// </summary>
    public int DebounceMs { get; set; } = 1500;

    /// <summary>
    /// Allowlist configuration.
    /// </summary>
    public BotAllowlist Allowlist { get; set; } = new();

    /// <summary>
    /// Configured OpenClaw channel connections (e.g. "wechatbot", "uat", "feishu"). They
    /// connect the agent system to messaging platforms so incoming messages can drive
    /// desktop actions.
    /// </summary>
    public List<BotConnectionItem> Connections { get; set; } = new();
}

/// <summary>
/// Bot allowlist configuration.
/// Empty lists with Enabled=true rejects all ordinary users and ordinary group members; only owners
/// recorded in bot-state.json can use bot chat.
///
/// When <see cref="AllowAll"/> is true, all users from any platform are allowed regardless of
/// the per-platform lists. Defaults to false (deny-by-default security posture).
/// </summary>
public class BotAllowlist
{
    public bool Enabled { get; set; } = false;
    public bool AllowAll { get; set; } = false;
    /// <summary>
    /// These lists start empty, but an explicit JSON null in the file sets a list to null instead
    /// of the empty default.
    /// </summary>
    public List<string> FeishuUsers { get; set; } = new();
    public List<string> WeixinUsers { get; set; } = new();
    public List<string> FeishuGroups { get; set; } = new();
    public List<string> WeixinGroups { get; set; } = new();
}

/// <summary>Single bot channel connection entry.</summary>
public class BotConnectionItem
{
    /// <summary>
    /// String fields default to empty rather than null, so a missing property never yields null.
    /// </summary>
    public string Id { get; set; } = "";
    public string Provider { get; set; } = "";
    public string Domain { get; set; } = "";
    public string Label { get; set; } = "";
    public bool Enabled { get; set; } = false;
    /// <summary>
    /// Status is persisted with the rest of the entry, so a value saved earlier is loaded
    /// unchanged; only new entries start as disconnected.
    /// </summary>
    public string Status { get; set; } = "disconnected";
    public string Model { get; set; } = "";
    /// <summary>
    /// Empty by default, unlike the ask default on BotConfig.
    /// </summary>
    public string ToolApprovalMode { get; set; } = "";
    /// <summary>
    /// Root directory for bot sandbox. When empty, the default ~/.BraneRen/Bots/{BotName}/ is used.
    /// Environment variable $HOME, $USERPROFILE, and ~ prefix are supported.
    /// </summary>
    public string WorkspaceRoot { get; set; } = "";
}

/// <summary>
/// Feishu integration configuration.
/// </summary>
public class FeishuConfig
{
    public string AppId { get; set; } = "";
    /// <summary>
    /// Written to the file as plain text; ConfigService applies a DPAPI envelope only to the
    /// licence key.
    /// </summary>
    public string AppSecret { get; set; } = "";
    public string DefaultChatId { get; set; } = "";
    public string WebhookUrl { get; set; } = "";
    /// <summary>
    /// The WebSocket flag defaults to on while the integration flag defaults to off.
    /// </summary>
    public bool EnableWebSocket { get; set; } = true;
    public bool EnableFeishuIntegration { get; set; } = false;

    /// <summary>
    /// Only AppId and AppSecret are checked. As a get-only property without JsonIgnore, it is
    /// serialized as isValid and ignored when read back.
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(AppId) && 
                           !string.IsNullOrWhiteSpace(AppSecret);
}

/// <summary>
/// Represents the user-authored parameters appended to a workspace assistant's system instruction.
/// Text fields have validated single-line capacities; Instructions are constrained to 3000
/// characters. Only tab, line feed, and carriage return are permitted among control characters.
/// </summary>
public sealed record WorkspaceAssistantProfile(
    string Name = "",
    string Role = "",
    string CommunicationStyle = "",
    string Instructions = "")
{
    /// <summary>
    /// Limits count UTF-16 code units: a character outside the Basic Multilingual Plane takes two,
    /// so 30 such characters already fill the 60-unit name limit.
    /// </summary>
    public const int NameLimit = 60;
    public const int RoleLimit = 240;
    public const int CommunicationStyleLimit = 240;
    /// <summary>
    /// A CRLF line break counts as two units, so 2998 letters plus one CRLF reach exactly 3000 and
    /// still pass.
    /// </summary>
    public const int InstructionsLimit = 3000;

    /// <summary>
    /// Whitespace-only fields count as empty, and JsonIgnore keeps this out of each stored profile.
    /// A profile can be empty and still fail IsValid, for example with a tab as its Name.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(Name) &&
        string.IsNullOrWhiteSpace(Role) &&
        string.IsNullOrWhiteSpace(CommunicationStyle) &&
        string.IsNullOrWhiteSpace(Instructions);

    /// <summary>
    /// A method rather than a property, so the serializer never writes it.
    /// </summary>
    public bool IsValid()
    {
        // The property pattern is also false for null, so null Instructions fail validation just
        // like an over-long value.
        if (!IsValidLine(Name, NameLimit) ||
            !IsValidLine(Role, RoleLimit) ||
            !IsValidLine(CommunicationStyle, CommunicationStyleLimit) ||
            Instructions is not { Length: <= InstructionsLimit })
        {
            return false;
        }

        // char.IsControl covers U+0000 to U+001F and U+007F to U+009F, so for example U+0085 is
        // rejected while tab, line feed and carriage return pass.
        return !Instructions.Any(character =>
            char.IsControl(character) &&
            character is not ('\t' or '\n' or '\r'));
    }

    private static bool IsValidLine(string? value, int limit)
    {
        // Single-line fields reject every control character, including the tab and line breaks
        // that Instructions allows. Null is invalid here, although the record defaults every field
        // to empty.
        return value is not null && value.Length <= limit &&
               !value.Any(char.IsControl);
    }
}
