/*
 * Runs a Windows named-pipe endpoint where a local client trades a 64-hex proof for a time-limited
 * grant token to the local MCP server. One background loop accepts one connection at a time, reads
 * one request and passes it to HandleAsync. HandleAsync checks the proof against a persisted trust
 * record and asks the user in a dialog when consent is needed. It then starts the server if it is
 * stopped and issues, renews or revokes grants through the desktop host. Trust and the
 * `_revocation` generation counter are guarded by `_trustGate`, and requests compare their
 * snapshot of the counter after each await to notice a Forget that ran meanwhile.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using System.Security.Cryptography;
using System.IO.Pipes;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BraneRen.Core.Remote;
using BraneRen.Milanor.Agent;
using BraneRen.Milanor.Client.Avalonia.ViewModels;
using BraneRen.Milanor.Mcp;

namespace BraneRen.Milanor.Client.Avalonia.Services;

[SupportedOSPlatform("windows")]
internal sealed class BraneRenPairingHost : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Tools granted under the browse profile; a delivery grant gets these plus submit_delivery and
    /// operation_cancel.
    /// </summary>
    private static readonly string[] BrowseTools =
        ["search_tasks", "get_task", "list_my_tasks", "get_assignment", "operation_status"];
    private readonly DesktopLocalHost _host;
    private readonly McpLocalServer _server;
    private readonly McpSettingsViewModel _settings;
    private readonly LocalSessionIdentity _session;
    private readonly string _trustFile;
    private readonly string _pipeName;
    private readonly Func<string, CancellationToken, Task<bool>> _confirm;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Task _listener;
    private readonly object _trustGate = new();
    /// <summary>
    /// Pairs the hash of the accepted proof with a pairing id; null until a connect is confirmed or
    /// a saved record loads.
    /// </summary>
    private PairingTrust? _trust;
    /// <summary>
    /// Either "browse" or "delivery"; EndDeliveryAsync and Forget both put it back to "browse".
    /// </summary>
    private string _profile = "browse";
    /// <summary>
    /// The one grant currently handed to the client, with its token; it is revoked before any
    /// replacement is issued.
    /// </summary>
    private IssuedLocalGrant? _lease;
    /// <summary>
    /// Client session that owns the delivery profile; set only while the profile is delivery, and
    /// compared on resume and suspend.
    /// </summary>
    private string? _deliverySession;
    /// <summary>
    /// End of the delivery window, set 15 minutes after consent; only consulted while the profile
    /// is delivery.
    /// </summary>
    private DateTimeOffset _deliveryUntil;
    /// <summary>
    /// Generation counter bumped by Forget; a request that sees it change since its snapshot
    /// answers confirmation_required.
    /// </summary>
    private int _revocation;
    /// <summary>
    /// Set to 1 by Dispose through Interlocked.Exchange so teardown runs once.
    /// </summary>
    private int _disposed;

    public BraneRenPairingHost(
        DesktopLocalHost host,
        McpLocalServer server,
        McpSettingsViewModel settings,
        LocalSessionIdentity session,
        string accountDirectory,
        Func<string, CancellationToken, Task<bool>>? confirm = null,
        string? pipeName = null)
    {
        _host = host;
        _server = server;
        _settings = settings;
        _session = session;
        _trustFile = Path.Combine(accountDirectory, "braneren-pairing.bin");
        _pipeName = pipeName ?? MilanorPairingProtocol.PipeName;
        _confirm = confirm ?? ConfirmAsync;
        try
        {
            // A bare 64-hex value is taken as the stored hash, with an id made by hashing it with
            // a fixed prefix; anything else is read as the JSON written by SaveProof. An
            // unreadable or malformed file leaves `_trust` null, so the client must confirm again.
            var saved = MilanorPairingProtocol.LoadProof(_trustFile);
            if (saved is not null)
                _trust = saved.Length == 64 && saved.All(Uri.IsHexDigit)
                    ? new(saved, MilanorPairingProtocol.Hash($"braneren-pairing:{saved}"))
                    : JsonSerializer.Deserialize<PairingTrust>(saved);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { }
        _settings.ServiceDisabled += Forget;
        _settings.ConnectionRevoking += OnConnectionRevoking;
        // The listener starts here, after the event subscriptions, so the pipe is open as soon as
        // construction finishes.
        _listener = ListenAsync(_lifetime.Token);
    }

    private async Task ListenAsync(CancellationToken stopping)
    {
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                // One server instance restricted to the current user; the pipe is disposed after
                // each exchange, so a connection carries exactly one request and one reply.
                await using var pipe = new NamedPipeServerStream(_pipeName,
                    PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(stopping).ConfigureAwait(false);
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stopping);
                // The 55-second budget covers reading, handling including the consent dialog, and
                // writing. When it fires, `stopping` is not cancelled, so the exception reaches
                // the second catch and the loop keeps serving.
                deadline.CancelAfter(TimeSpan.FromSeconds(55));
                var request = await MilanorPairingProtocol.ReadAsync<MilanorPairingProtocol.Request>(pipe, deadline.Token)
                    .ConfigureAwait(false);
                var reply = await HandleAsync(request, deadline.Token).ConfigureAwait(false);
                await MilanorPairingProtocol.WriteAsync(pipe, reply, deadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested) { break; }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or
                OperationCanceledException or JsonException or InvalidOperationException or
                LocalAccessException or CryptographicException)
            {
                // Short pause after a failed exchange before reopening the pipe; cancellation
                // during the pause ends the loop.
                try { await Task.Delay(200, stopping).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    private async Task<MilanorPairingProtocol.Reply> HandleAsync(
        MilanorPairingProtocol.Request request, CancellationToken ct)
    {
        // A request needs version 1, a 64-hex proof, a known profile and action, an optional
        // 64-hex session, and a session when connecting for delivery. Anything else gets
        // "unsupported" with no token.
        if (request.Version != 1
            || request.Proof is not { Length: 64 } proof || !proof.All(Uri.IsHexDigit)
            || request.Profile is not ("browse" or "delivery")
            || request.Action is not ("connect" or "resume" or "disconnect" or "suspend")
            || (request.ClientSession is { } session && (session.Length != 64 || !session.All(Uri.IsHexDigit)))
            || (request.Action == "connect" && request.Profile == "delivery" && request.ClientSession is null))
            return new("unsupported", null, null, null, null, null, null);
        var proofHash = MilanorPairingProtocol.Hash(proof);
        PairingTrust? trust;
        int revocation;
        // Snapshot under the lock; every later check against `_revocation` compares with this
        // value.
        lock (_trustGate)
        {
            trust = _trust;
            revocation = _revocation;
        }

        var proofMatches = proofHash == trust?.Hash;
        // Ties a connection to the current API base URL and actor; it is returned on success so
        // the client can echo it back as ExpectedBinding.
        var currentBinding = MilanorPairingProtocol.Hash($"{_session.ApiBaseUrl}|{_session.ActorId}");
        // 登录状态只是连接请求的一部分；行知既有服务证明在跨登录恢复后仍须完成重连。
        if (request.Action != "connect" && request.ExpectedBinding != currentBinding)
            return new("confirmation_required", null, null, null, null, null, null);
        if (request.Action == "disconnect")
        {
            if (!proofMatches) return new("confirmation_required", null, null, null, null, null, null);
            // Trust is cleared before the grant is revoked, so an exception from revocation still
            // leaves the client needing confirmation.
            Forget();
            await RevokeLeaseAsync(ct).ConfigureAwait(false);
            return new("disconnected", null, null, null, null, null, null);
        }
        if (request.Action == "suspend")
        {
            // 证明只代表行知，不能暂停仍被其它客户端合法使用的共工连接。
            if (!proofMatches) return new("confirmation_required", null, null, null, null, null, null);
            // 会话标识与共工授权一起决定所有权；伪造标识不能暂停浏览授权。
            if (_deliverySession is not null && request.ClientSession == _deliverySession)
            {
                await EndDeliveryAsync(ct).ConfigureAwait(false);
            }
            return new("suspended", null, null, null, null, null, null);
        }
        // A grant the host reports as revoked drops trust, so the next connect has to prompt.
        if (proofMatches
            && _lease is { } active
            && (await _host.ListGrantsAsync(ct).ConfigureAwait(false)).Any(g => g.Id == active.Grant.Id && g.Revoked))
        {
            Forget();
            return new("confirmation_required", null, null, null, null, null, null);
        }
        // Delivery ends when its window passes, when its grant has expired, or when a resume comes
        // from a session other than its owner; handling then continues as browse.
        if (proofMatches && _profile == "delivery" && (_deliveryUntil <= DateTimeOffset.UtcNow
            || _lease?.Grant.ExpiresAt <= DateTimeOffset.UtcNow
            || (request.Action == "resume" && request.ClientSession != _deliverySession)))
        {
            await EndDeliveryAsync(ct).ConfigureAwait(false);
        }

        // A resume only ever asks for browse, so delivery is never restored without a fresh
        // consent.
        var effectiveProfile = request.Action == "resume" ? "browse" : request.Profile;
        // 只有浏览恢复可作为无交互自动恢复；交付或连接创建始终要求明确同意。
        if (!proofMatches || request.ExpectedBinding != currentBinding
            || (effectiveProfile == "delivery" && (_profile != "delivery"
                || request.ClientSession != _deliverySession)))
        {
            // Reached for an unknown proof, a changed binding, or delivery not already owned by
            // this session; only connect may prompt, and every other action gets
            // confirmation_required.
            if (request.Action != "connect")
                return new("confirmation_required", null, null, null, null, null, null);
            // Example: a matching proof asking to connect for delivery while the profile is browse
            // lands here and prompts for delivery.
            var confirmed = await _confirm(effectiveProfile, ct).ConfigureAwait(false);
            if (!confirmed) return new("declined", null, null, null, null, null, null);
            ct.ThrowIfCancellationRequested();
            await RevokeLeaseAsync(ct).ConfigureAwait(false);

            lock (_trustGate)
            {
                // If Forget ran while the dialog was open, the consent is discarded.
                if (revocation != _revocation)
                    return new("confirmation_required", null, null, null, null, null, null);
                // An already-matching trust keeps its id; a new proof gets a random id, which
                // later becomes the grant's pairing id.
                trust = proofMatches ? trust! : new(proofHash, Guid.NewGuid().ToString("N"));
                MilanorPairingProtocol.SaveProof(_trustFile, JsonSerializer.Serialize(trust));
                _trust = trust;
                _profile = effectiveProfile;
                _deliverySession = effectiveProfile == "delivery" ? request.ClientSession : null;
                _deliveryUntil = DateTimeOffset.UtcNow.AddMinutes(15);
            }
        }
        else if (request.Action == "connect" && effectiveProfile == "browse" && _profile != "browse")
        {
            // A trusted browse connect downgrades an active delivery and revokes its grant.
            await EndDeliveryAsync(ct).ConfigureAwait(false);
        }
        if (_session.ExpiresAt <= DateTimeOffset.UtcNow)
            return new("confirmation_required", null, null, null, null, null, null);

        if (!_server.IsRunning)
        {
            // The server is enabled through the settings view model on the UI thread.
            await Dispatcher.UIThread.InvokeAsync(() => _settings.SetServiceEnabledAsync(true));
        }
        Uri? endpoint = _server.Endpoint;
        if (endpoint is null || revocation != Volatile.Read(in _revocation))
            return new("unavailable", null, null, null, null, null, null);
        var now = DateTimeOffset.UtcNow;
        var expiresAt = now.AddMinutes(15);
        // A delivery grant lasts at most 15 seconds per request and never past `_deliveryUntil`;
        // every grant is capped by the login session. Example: at 10:00:00 with the window ending
        // 10:00:10, the grant ends 10:00:10.
        if (_profile == "delivery")
            expiresAt = Min(now.AddSeconds(15), _deliveryUntil);
        expiresAt = Min(expiresAt, _session.ExpiresAt);
        // An existing delivery grant is renewed through its token instead of being reissued.
        if (_profile == "delivery" && _lease is { } current)
        {
            // 续期只接受本桥已签发的令牌；不能激活未暴露或其它客户端的授权。
            var renewed = await _host.RenewPairedGrantAsync(current.Token, expiresAt, ct).ConfigureAwait(false);
            // 只有明确拒绝才回退为浏览。
            if (renewed is null)
            {
                // A null renewal drops back to browse with a browse-length expiry, so the block
                // below issues a browse grant.
                await EndDeliveryAsync(ct).ConfigureAwait(false);
                expiresAt = Min(now.AddMinutes(15), _session.ExpiresAt);
            }
            else _lease = new(renewed, current.Token);
        }

        // 只自动续期浏览授权；交付提示与交付提交仍要求用户确认。
        if (_lease is null || (_profile == "browse" && (_lease.Grant.ExpiresAt <= now
            || (_lease.Grant.ExpiresAt < _session.ExpiresAt && _lease.Grant.ExpiresAt <= now.AddMinutes(1)))))
        {
            // A new grant is issued when none exists, or when a browse grant has expired or is
            // within a minute of expiring while the session outlives it. Example: now 10:00, grant
            // ends 10:00:30, session ends 11:00, so it is reissued; a grant ending with the
            // session is kept until it expires.
            await RevokeLeaseAsync(ct).ConfigureAwait(false);
            var tools = _profile == "delivery"
                ? [.. BrowseTools, "submit_delivery", "operation_cancel"] : BrowseTools;
            // The grant carries the trust id, which OnConnectionRevoking matches against.
            _lease = await _host.IssueGrantAsync(new("行知桌面", tools, false, expiresAt, trust!.Id), ct)
                .ConfigureAwait(false);
        }
        // A Forget during issuing revokes the fresh grant instead of handing it out.
        if (revocation != Volatile.Read(in _revocation))
        {
            await RevokeLeaseAsync(ct).ConfigureAwait(false);
            return new("confirmation_required", null, null, null, null, null, null);
        }
        return new("connected", endpoint.AbsoluteUri, _lease.Token, _session.ActorId, _profile,
            _lease.Grant.ExpiresAt, currentBinding);
    }

    private static DateTimeOffset Min(DateTimeOffset left, DateTimeOffset right) =>
        left < right ? left : right;

    private async Task EndDeliveryAsync(CancellationToken ct)
    {
        // 交付续期是浏览授权的临时替换，不能保留悬空令牌。
        await RevokeLeaseAsync(ct).ConfigureAwait(false);
        _profile = "browse";
        _deliverySession = null;
    }

    /// <summary>
    /// No-op without a lease; `_lease` is cleared only after the host call returns.
    /// </summary>
    private async Task RevokeLeaseAsync(CancellationToken ct)
    {
        if (_lease is null) return;
        await _host.RevokeGrantAsync(_lease.Grant.Id, ct).ConfigureAwait(false);
        _lease = null;
    }

    /// <summary>
    /// Deletes the saved trust, bumps the generation and resets the profile, all under the lock;
    /// the current lease is left for the caller to revoke.
    /// </summary>
    private void Forget()
    {
        lock (_trustGate)
        {
            File.Delete(_trustFile);
            Interlocked.Increment(ref _revocation);
            _trust = null;
            _profile = "browse";
            _deliverySession = null;
        }
    }

    /// <summary>
    /// Only a grant tagged with this pairing's id clears trust; the nested lock in Forget is
    /// re-entrant on the same thread.
    /// </summary>
    private void OnConnectionRevoking(BraneRen.Milanor.Agent.LocalGrantInfo grant)
    {
        lock (_trustGate)
        {
            if (grant.PairingId is not null && grant.PairingId == _trust?.Id)
                Forget();
        }
    }

    /// <summary>
    /// Runs on the UI thread and answers false when there is no main window; cancelling `ct` closes
    /// the dialog as a decline.
    /// </summary>
    private async Task<bool> ConfirmAsync(string profile, CancellationToken ct)
    {
        return await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            ct.ThrowIfCancellationRequested();
            if (global::Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } owner })
                return false;

            Button accept = new() { Content = "允许连接" };
            Button cancel = new() { Content = "取消" };
            var dialog = new Window
            {
                Title = "连接行知",
                Width = 460,
                SizeToContent = SizeToContent.Height,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new StackPanel
                {
                    Margin = new global::Avalonia.Thickness(24),
                    Spacing = 16,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = $"行知请求连接共工账号 {_session.ActorId}。\n" +
                                (profile == "delivery"
                                ? "允许发起交付申请 15 分钟，每次提交仍须在共工批准。同一账号以后可自动恢复浏览。"
                                : "允许搜索和查看任务。同一账号重新登录后可自动恢复浏览权限。"),
                            TextWrapping = TextWrapping.Wrap,
                        },
                        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { cancel, accept } },
                    },
                },
            };
            accept.Click += (_, _) => dialog.Close(true);
            cancel.Click += (_, _) => dialog.Close(false);
            // The token may fire on any thread, so closing is posted back to the UI thread.
            var registration = ct.Register(() => Dispatcher.UIThread.Post(() =>
            {
                // 异步确认再次校验可见性，避免关闭后的竞争。
                if (dialog.IsVisible) dialog.Close(false);
            }), useSynchronizationContext: false);
            try
            {
                // The owner is restored and activated so the modal dialog is visible.
                if (owner.WindowState == WindowState.Minimized)
                    owner.WindowState = WindowState.Normal;
                owner.Activate();
                return await dialog.ShowDialog<bool>(owner);
            }
            finally
            {
                registration.Dispose();
            }
        });
    }

    public void Dispose()
    {
        // Only the first call unsubscribes and cancels; the source is disposed once the listener
        // task finishes.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _settings.ServiceDisabled -= Forget;
        _settings.ConnectionRevoking -= OnConnectionRevoking;
        _lifetime.Cancel();
        // 监听关闭后再释放源，操作取消不会触及已销毁的 CancellationToken。
        _listener.ContinueWith(_ => _lifetime.Dispose(), TaskScheduler.Default);
    }

    public async ValueTask DisposeAsync()
    {
        Dispose();
        // The listener exits its loop on cancellation, so awaiting it completes once the current
        // exchange stops.
        await _listener.ConfigureAwait(false);
    }

    /// <summary>
    /// Hash is the hash of the accepted proof; Id is the pairing id stamped on issued grants.
    /// </summary>
    private sealed record PairingTrust(string Hash, string Id);
}
