/*
 * View model for a wallet page: it shows balance, paged transactions and withdrawals, takes demo
 * top-ups and submits withdrawal requests against server-supplied rules. Each load first restores
 * any locally saved withdrawal attempt, then reads the rules, then fetches balance, transactions
 * and withdrawals. A withdrawal is saved to the local pending store before it is sent, so a failed
 * or interrupted call turns the next submit into a retry of the same request and operation key. A
 * dispatcher timer re-reads the rules at the next server-reported transition (daily reset, window
 * open or close), but only while the wallet is visible.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using BraneRen.Milanor.Client.Avalonia.Services;
using BraneRen.Milanor.Client.Core;
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Client.Avalonia.ViewModels;

public sealed class WalletViewModel : BusinessPageViewModel
{
    /// <summary>
    /// Null unless both a data directory and a signed-in actor id were given; without it the
    /// pending attempt lives only in memory.
    /// </summary>
    private readonly PendingWithdrawalStore? _pendingStore;
    private readonly TimeProvider _clock;
    /// <summary>
    /// One-shot timer: the tick handler stops it, and ScheduleWithdrawalRefresh restarts it with a
    /// fresh interval.
    /// </summary>
    private readonly global::Avalonia.Threading.DispatcherTimer _withdrawalRefreshTimer = new();
    private decimal _balance;
    private string _amount = string.Empty;
    private string _accountNote = string.Empty;
    private string _topUpAmount = string.Empty;
    private string _topUpNote = string.Empty;
    private string _kind = string.Empty;
    private int _page = 1;
    private int _total;
    private bool _confirmed;
    private bool _demoTopUp;
    private WithdrawalRulesResponse? _withdrawalRules;
    /// <summary>
    /// Non-null while a withdrawal attempt may still need a retry; it takes the place of the typed
    /// amount and note on the next submit.
    /// </summary>
    private PendingWithdrawal? _withdrawalAttempt;
    /// <summary>
    /// False blocks new withdrawals until RestoreWithdrawalAttempt has read the store successfully.
    /// </summary>
    private bool _pendingStoreAvailable;
    private bool _walletVisible;
    /// <summary>
    /// A local-clock instant (from _clock), derived from server times by NextRulesRefresh.
    /// </summary>
    private DateTimeOffset? _nextRulesRefresh;
    private string? _topUpOperation;
    private string _withdrawalRulesError = string.Empty;

    public ObservableCollection<TransactionRow> Transactions { get; } = [];
    public ObservableCollection<WithdrawalRow> Withdrawals { get; } = [];
    public IReadOnlyList<string> TransactionKinds { get; } =
        ["", "topup", "reward", "platform_reward", "withdrawal", "withdrawal_refund", "escrow", "escrow_refund", "settlement"];

    public WalletViewModel(
        MilanorApiClient client,
        Services.IMilanorNavigator navigator,
        string? dataDirectory = null,
        TimeProvider? timeProvider = null)
        : base(client, navigator)
    {
        _clock = timeProvider ?? TimeProvider.System;
        if (dataDirectory is not null && client.ActorId is { } actorId)
            _pendingStore = new(dataDirectory, client.BaseUrl, actorId);
        // Starts true only when no store is configured; with a store it stays false until the
        // first load reads it.
        _pendingStoreAvailable = _pendingStore is null;
        _withdrawalRefreshTimer.Tick += OnWithdrawalRefresh;
        RefreshCommand = new(LoadAsync);
        WithdrawCommand = new(WithdrawAsync, () => CanSubmitWithdrawal);
        TopUpCommand = new(TopUpAsync);
        PreviousPageCommand = new(() => MovePageAsync(-1));
        NextPageCommand = new(() => MovePageAsync(1));
        FilterCommand = new(() => LoadAsync(1));
        BackCommand = new(navigator.OpenProfile);
        // CanEditWithdrawal and CanSubmitWithdrawal depend on IsBusy, so the withdrawal controls
        // are re-notified whenever it changes.
        PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(IsBusy)) NotifyWithdrawalControls();
        };
    }

    public string BalanceText => $"{_balance:0.00} CNY";
    public string PageText => $"第 {_page} 页 · 共 {_total} 条";
    public bool HasTransactions => Transactions.Count > 0;
    public bool HasWithdrawals => Withdrawals.Count > 0;
    public string Amount
    {
        get => _amount;
        // Any real edit of the amount or note drops the user's confirmation, so a changed request
        // must be confirmed again.
        set { if (SetProperty(ref _amount, value)) Confirmed = false; }
    }
    public string AccountNote
    {
        get => _accountNote;
        set { if (SetProperty(ref _accountNote, value)) Confirmed = false; }
    }
    /// <summary>
    /// Editing either top-up field discards the pending top-up operation id, so the changed request
    /// is sent under a new id, and it also resets the demo acknowledgement.
    /// </summary>
    public string TopUpAmount { get => _topUpAmount; set { SetProperty(ref _topUpAmount, value); _topUpOperation = null; DemoTopUp = false; } }
    public string TopUpNote { get => _topUpNote; set { SetProperty(ref _topUpNote, value); _topUpOperation = null; DemoTopUp = false; } }
    public string Kind { get => _kind; set => SetProperty(ref _kind, value); }
    public bool Confirmed
    {
        get => _confirmed;
        set { if (SetProperty(ref _confirmed, value)) NotifyWithdrawalControls(); }
    }
    public bool DemoTopUp { get => _demoTopUp; set => SetProperty(ref _demoTopUp, value); }
    public bool IsWithdrawalRetryPending => _withdrawalAttempt is not null;
    public bool CanEditWithdrawal => !IsBusy
        && _pendingStoreAvailable
        && !IsWithdrawalRetryPending
        && IsWithdrawalAvailable(_withdrawalRules);
    /// <summary>
    /// A pending retry can be submitted without Confirmed, because it resends the request that was
    /// confirmed earlier.
    /// </summary>
    public bool CanSubmitWithdrawal => !IsBusy
        && (IsWithdrawalRetryPending || (CanEditWithdrawal && Confirmed));
    public string WithdrawalActionText => IsWithdrawalRetryPending ? "确认重试原申请" : "提交提现申请";
    public string WithdrawalRetryHint
    {
        get
        {
            if (_withdrawalAttempt is not { } attempt) return string.Empty;
            return $"原申请 {attempt.Request.Amount:0.00} 元，收款备注：{attempt.Request.AccountNote ?? "无"}。" +
                   "如果上次未提交成功，重试会按这份原申请提交。";
        }
    }
    public string WithdrawalAvailability
    {
        get
        {
            // Checked first, so an unreadable store hides every rules message.
            if (!_pendingStoreAvailable) return "请刷新钱包，核对本机待处理申请后再提交。";
            if (_withdrawalRules is not { } rules)
                return string.IsNullOrEmpty(_withdrawalRulesError) ? "正在等待提现规则" : _withdrawalRulesError;
            if (!rules.WithdrawalEnabled) return "提现申请已暂停。";
            if (!rules.IsApplicationOpen)
                return rules.NextApplicationOpenAt is { } next
                    ? $"当前未开放，下次开放时间为北京时间 {BeijingTime(next)}。"
                    : "当前不在提现申请时段。";
            if (rules.RemainingDailyRequests <= 0) return "今日申请次数已用完。";
            if (rules.MaximumAvailableAmount <= 0) return "余额或今日剩余额度不足最低提现金额。";
            return $"本次最多可申请 {rules.MaximumAvailableAmount:0.00} {rules.Currency}，今日剩余 {rules.RemainingDailyRequests} 次。";
        }
    }
    public string WithdrawalRulesSummary
    {
        get
        {
            if (_withdrawalRules is not { } rules) return "可点击「刷新」重新读取。";
            var hours = rules.ApplicationsOpenAllDay
                ? "全天开放"
                : $"申请时段 {rules.ApplicationStartTime}–{rules.ApplicationEndTime}";
            var review = $"预计 {rules.ReviewBusinessDays} 个工作日内审核，通过后预计 {rules.ArrivalMinBusinessDays}–{rules.ArrivalMaxBusinessDays} 个工作日人工打款。";
            return $"单笔 {rules.MinimumAmount:0.00}–{rules.MaximumPerRequest:0.00} {rules.Currency}，手续费 {rules.FeeAmount:0.00}。\n" +
                   $"今日剩余额度 {rules.RemainingDailyAmount:0.00} {rules.Currency}，每日限 {rules.MaximumDailyRequests} 次。北京时间 {BeijingTime(rules.ResetsAt)} 重置。\n" +
                   $"{hours}（北京时间）。{review}";
        }
    }

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand WithdrawCommand { get; }
    public AsyncRelayCommand TopUpCommand { get; }
    public AsyncRelayCommand PreviousPageCommand { get; }
    public AsyncRelayCommand NextPageCommand { get; }
    public AsyncRelayCommand FilterCommand { get; }
    public RelayCommand BackCommand { get; }

    public Task LoadAsync() => LoadAsync(_page);

    /// <summary>
    /// The stored attempt is restored before the rules are read so the availability text reflects
    /// it; the success message is shown only when the store was readable, otherwise its error
    /// report is left standing.
    /// </summary>
    private Task LoadAsync(int page) => RunAsync(async () =>
    {
        RestoreWithdrawalAttempt();
        var rulesLoaded = await ReadWithdrawalRulesAsync();
        if (IsDisposed) return;
        await LoadCoreAsync(page);
        if (!IsDisposed && _pendingStoreAvailable)
            Report(rulesLoaded ? "余额、流水和提现记录已刷新。" : "钱包已刷新，暂时无法读取提现规则。", !rulesLoaded);
    });

    private async Task LoadCoreAsync(int page)
    {
        var balance = await Client.GetBalanceAsync(Token);
        var transactions = await Client.GetTransactionsAsync(Kind, page, 20, Token);
        var withdrawals = await Client.GetWithdrawalsAsync(Token);
        if (IsDisposed) return;
        _balance = balance.Balance;
        // Page and total come from the server response, not from the requested page.
        _page = transactions.Page;
        _total = transactions.Total;
        Transactions.Clear();
        foreach (var item in transactions.Items) Transactions.Add(new(item));
        Withdrawals.Clear();
        // Withdrawals are listed newest first by request time.
        foreach (var item in withdrawals.OrderByDescending(item => item.RequestedAt)) Withdrawals.Add(new(item));
        OnPropertyChanged(nameof(BalanceText));
        OnPropertyChanged(nameof(PageText));
        OnPropertyChanged(nameof(HasTransactions));
        OnPropertyChanged(nameof(HasWithdrawals));
    }

    private async Task MovePageAsync(int direction)
    {
        var next = _page + direction;
        // Forward paging stops once the current page covers the total at 20 rows a page: on page 3
        // with a total of 60, 3 × 20 = 60 blocks the move, while a total of 61 allows page 4.
        if (next < 1 || (direction > 0 && _page * 20 >= _total)) return;
        await LoadAsync(next);
    }

    private Task WithdrawAsync() => RunAsync(async () =>
    {
        var resumingRetry = IsWithdrawalRetryPending;
        // RunAsync has already set IsBusy, so the edit gate is read here without it.
        if (!resumingRetry && !(_pendingStoreAvailable && IsWithdrawalAvailable(_withdrawalRules)))
        {
            Report(IsWithdrawalRetryPending ? "本机原申请尚未恢复，请刷新后再试。" : WithdrawalAvailability, true);
            return;
        }
        if (!resumingRetry && !Confirmed)
        {
            Report("请先核对金额和收款信息，确认后再提交。", true);
            return;
        }
        var reusingAttempt = false;
        PendingWithdrawal attempt;
        // A saved attempt wins over the current inputs, so a retry resends the stored amount, note
        // and key unchanged.
        if (_withdrawalAttempt is { } saved)
        {
            attempt = saved;
            reusingAttempt = true;
        }
        else
        {
            if (!TryAmount(Amount, out var parsed))
            {
                Report("请输入大于零且最多两位小数的申请金额。", true);
                return;
            }
            var request = new WithdrawalRequest(parsed, AccountNote.Trim(), _withdrawalRules?.SettingsRevision);
            // The attempt is saved before it is sent, so an interrupted call or a server failure
            // leaves the same request and operation id for a retry.
            attempt = new(request, NewOperation("withdrawal"));
            // Without a store the attempt is kept only in memory and is lost when the view model
            // goes away.
            if (_pendingStore is not null)
                _pendingStore.Save(attempt);
            SetWithdrawalAttempt(attempt);
        }
        WithdrawalResponse receipt;
        try
        {
            // Failures not caught below (5xx, network errors, cancellations, unauthorized) keep
            // the saved attempt, so the next submit becomes a retry.
            receipt = await Client.RequestWithdrawalAsync(attempt.Request, attempt.Key, Token);
        }
        catch (MilanorApiException error) when (error.StatusCode is >= 400 and < 500 && !error.IsUnauthorized)
        {
            // The server answered and refused the request, so nothing was applied; the attempt is
            // dropped and the inputs can be edited for a new request.
            ClearWithdrawalAttempt();
            throw;
        }
        if (IsDisposed) return;
        // If the local record could not be cleared, the inputs and confirmation are left as they
        // are, and the store's error report stays in place.
        if (!ClearWithdrawalAttempt()) return;
        // When a retried attempt comes back with a receipt amount that differs from the stored
        // request, the typed inputs are kept rather than cleared.
        if (!(reusingAttempt && receipt.Amount != attempt.Request.Amount))
        {
            Amount = string.Empty;
            AccountNote = string.Empty;
        }
        Confirmed = false;
        // The request has already gone through at this point, so a failed refresh is reported as a
        // non-error with a hint to refresh by hand.
        try
        {
            var rulesLoaded = await ReadWithdrawalRulesAsync();
            if (IsDisposed) return;
            await LoadCoreAsync(_page);
            if (IsDisposed) return;
            Report(rulesLoaded ? "提现申请已提交给负责人处理。" : "提现申请已提交，钱包已刷新，提现规则暂未更新。", false);
        }
        catch (Exception error) when (IsRequestFailure(error))
        {
            if (!IsDisposed)
                Report("提现申请已提交，钱包暂未刷新，请稍后点击「刷新」。", false);
        }
    });

    private Task TopUpAsync() => RunAsync(async () =>
    {
        if (!DemoTopUp) { Report("请先确认这是 Demo 账本充值，不是实际付款。", true); return; }
        if (!TryAmount(TopUpAmount, out var amount)) { Report("请输入大于零且最多两位小数的充值金额。", true); return; }
        // The operation id is reused across failed attempts until it succeeds or an input changes,
        // so a repeated top-up carries the same key.
        _topUpOperation ??= NewOperation("topup");
        await Client.TopUpAsync(new(amount, TopUpNote.Trim()), _topUpOperation, Token);
        _topUpOperation = null;
        TopUpAmount = string.Empty;
        DemoTopUp = false;
        await RefreshAfterWalletWriteAsync("Demo 账本充值已记录。");
    });

    /// <summary>
    /// Shared post-write refresh: request failures while reloading are turned into a softer message
    /// rather than an error, because the write itself has already succeeded.
    /// </summary>
    private async Task RefreshAfterWalletWriteAsync(string success)
    {
        if (IsDisposed) return;
        try
        {
            var rulesLoaded = await ReadWithdrawalRulesAsync();
            if (IsDisposed) return;
            await LoadCoreAsync(_page);
            if (!IsDisposed) Report(rulesLoaded ? success : success + "提现规则暂未刷新。", false);
        }
        catch (Exception error) when (IsRequestFailure(error))
        {
            if (!IsDisposed) Report(success + "钱包暂未刷新，请稍后点击「刷新」。", false);
        }
    }

    private async Task<bool> ReadWithdrawalRulesAsync()
    {
        WithdrawalRulesResponse? loaded = null;
        try
        {
            var rules = await Client.GetWithdrawalRulesAsync(Token);
            // Accept only rules for the signed-in account with a positive revision and sane amounts.
            if (rules.ActorId == Client.ActorId &&
                rules.SettingsRevision > 0 &&
                rules.MinimumAmount > 0 &&
                rules.MaximumPerRequest >= rules.MinimumAmount)
                loaded = rules;
        }
        catch (Exception error) when (IsRequestFailure(error))
        {
        }
        if (IsDisposed) return false;
        // Confirmation is dropped when the settings revision changes, including to or from null,
        // or when withdrawals are not currently possible under the new rules.
        if (_withdrawalRules?.SettingsRevision != loaded?.SettingsRevision ||
            !IsWithdrawalAvailable(loaded))
            Confirmed = false;
        _withdrawalRules = loaded;
        _withdrawalRulesError = loaded is null ? "无法读取提现规则，暂不能发起新申请。" : string.Empty;
        // Without rules there is no transition to wait for, so the timer is stopped by the
        // schedule call below.
        _nextRulesRefresh = loaded is null ? null : NextRulesRefresh(loaded, _clock.GetUtcNow());
        ScheduleWithdrawalRefresh();
        OnPropertyChanged(nameof(WithdrawalAvailability));
        OnPropertyChanged(nameof(WithdrawalRulesSummary));
        NotifyWithdrawalControls();
        if (loaded is null) Report(_withdrawalRulesError, true);
        return loaded is not null;
    }

    private void RestoreWithdrawalAttempt()
    {
        try
        {
            // With no store the current in-memory attempt is just re-applied, so its notifications
            // are raised again.
            var attempt = _pendingStore is null ? _withdrawalAttempt : _pendingStore.Load();
            _pendingStoreAvailable = true;
            SetWithdrawalAttempt(attempt);
        }
        catch (Exception error) when (IsPendingStoreFailure(error))
        {
            // Blocks new requests because an unreadable store might hide an earlier attempt that
            // has not been resolved yet.
            _pendingStoreAvailable = false;
            Report("无法读取本机待核对的提现申请。", true);
        }
        OnPropertyChanged(nameof(WithdrawalAvailability));
    }

    /// <returns><c>true</c> when the pending attempt was cleared.</returns>
    private bool ClearWithdrawalAttempt()
    {
        if (IsDisposed) return false;
        try
        {
            // With no store there is nothing to delete, and clearing counts as success.
            _pendingStore?.Clear();
        }
        catch (Exception error) when (IsPendingStoreFailure(error))
        {
            if (!IsDisposed)
                Report("服务端已答复，但本机原申请记录未清除。请再次核对原申请。", true);
            return false;
        }
        SetWithdrawalAttempt(null);
        return true;
    }

    private void SetWithdrawalAttempt(PendingWithdrawal? attempt)
    {
        _withdrawalAttempt = attempt;
        OnPropertyChanged(nameof(IsWithdrawalRetryPending));
        OnPropertyChanged(nameof(WithdrawalActionText));
        OnPropertyChanged(nameof(WithdrawalRetryHint));
        NotifyWithdrawalControls();
    }

    private void NotifyWithdrawalControls()
    {
        OnPropertyChanged(nameof(CanEditWithdrawal));
        OnPropertyChanged(nameof(CanSubmitWithdrawal));
        WithdrawCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The same checks that produce WithdrawalAvailability's messages, without the message text.
    /// </summary>
    private static bool IsWithdrawalAvailable(WithdrawalRulesResponse? rules) =>
        rules is not null &&
        rules.WithdrawalEnabled &&
        rules.IsApplicationOpen &&
        rules.MaximumAvailableAmount > 0 &&
        rules.RemainingDailyRequests > 0;

    /// <summary>
    /// Uses a fixed UTC+8 offset with invariant formatting; a UTC time of 02:30 shows as 10:30.
    /// </summary>
    private static string BeijingTime(DateTimeOffset time) =>
        time.ToOffset(TimeSpan.FromHours(8)).ToString("MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Unauthorized API errors return false, so these filters let them propagate instead of
    /// handling them as an ordinary request failure.
    /// </summary>
    private static bool IsRequestFailure(Exception error) =>
        error is MilanorApiException apiError
            ? !apiError.IsUnauthorized
            : error is HttpRequestException or OperationCanceledException or JsonException or IOException;

    private static bool IsPendingStoreFailure(Exception error) =>
        error is IOException or UnauthorizedAccessException or CryptographicException or JsonException;

    internal void SetWalletVisible(bool visible)
    {
        _walletVisible = visible;
        ScheduleWithdrawalRefresh();
    }

    /// <summary>
    /// Server times are measured against the server's AsOf, and only the gap is added to the local
    /// clock, so any skew between the two clocks is left out. With AsOf 10:00, ResetsAt the next
    /// day at 00:00 and NextApplicationOpenAt 10:30, the earliest later transition is 10:30, so the
    /// result is now plus 30 minutes. Null and past entries compare false and are filtered out;
    /// with none left, Min returns null.
    /// </summary>
    private static DateTimeOffset? NextRulesRefresh(WithdrawalRulesResponse rules, DateTimeOffset now)
    {
        var transition = new DateTimeOffset?[]
        {
            rules.ResetsAt,
            rules.NextApplicationOpenAt,
            rules.NextApplicationCloseAt
        }
        .Where(transition => transition > rules.AsOf)
        .Min();
        return transition is null ? null : now + (transition.Value - rules.AsOf);
    }

    private void ScheduleWithdrawalRefresh()
    {
        _withdrawalRefreshTimer.Stop();
        if (!_walletVisible || IsDisposed || _nextRulesRefresh is not { } nextRefresh) return;
        var interval = nextRefresh - _clock.GetUtcNow();
        // A transition that is already due fires after one second rather than with a zero or
        // negative interval.
        _withdrawalRefreshTimer.Interval = interval > TimeSpan.Zero ? interval : TimeSpan.FromSeconds(1);
        _withdrawalRefreshTimer.Start();
    }

    internal Task RefreshRulesAtTransitionAsync()
    {
        if (IsDisposed || _nextRulesRefresh is not { } nextRefresh) return Task.CompletedTask;
        // While busy, or when the tick arrives before the transition is due, the refresh is
        // rescheduled instead of starting an overlapping run.
        if (IsBusy || nextRefresh > _clock.GetUtcNow())
        {
            ScheduleWithdrawalRefresh();
            return Task.CompletedTask;
        }
        return RunAsync(async () => { await ReadWithdrawalRulesAsync(); });
    }

    /// <summary>
    /// The handler is async void because it is an event handler; the timer is stopped first so that
    /// the rules read re-arms it.
    /// </summary>
    private async void OnWithdrawalRefresh(object? sender, EventArgs args)
    {
        _withdrawalRefreshTimer.Stop();
        if (!_walletVisible) return;
        await RefreshRulesAtTransitionAsync();
    }

    public override void Dispose()
    {
        _withdrawalRefreshTimer.Stop();
        base.Dispose();
    }

    /// <summary>
    /// Parsed with the current culture and NumberStyles.Number, so group separators are accepted;
    /// "12.30" passes, while "12.345" fails because rounding to two places gives 12.35, and zero or
    /// negative amounts fail.
    /// </summary>
    private static bool TryAmount(string text, out decimal amount) =>
        decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out amount) &&
        amount > 0 && decimal.Round(amount, 2) == amount;
}
