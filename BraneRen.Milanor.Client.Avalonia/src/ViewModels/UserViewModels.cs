/*
 * Defines OperationsRow, a small record pairing an id, title and detail with an arbitrary item,
 * and ProfileViewModel, the profile page of a signed-in actor. The page loads the profile and the
 * actor's own tasks together, turns the tasks into cards that open the detail page through the
 * navigator, and fetches the avatar bitmap separately. Nickname and avatar writes go through the
 * same CanSaveProfile gate as loading, so a load or save started while another is running returns
 * at once. An unauthorized response hands control to the navigator's SessionExpired, and one
 * cancellation source covers every request and is cancelled on Dispose.
 */
using System.Collections.ObjectModel;

using System.Text.Json;
using Avalonia.Media.Imaging;
using BraneRen.Milanor.Client.Core;
using BraneRen.Milanor.Client.Avalonia.Services;
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Client.Avalonia.ViewModels;

public sealed record OperationsRow(string Id, string Title, string Detail, object Item);

public sealed class ProfileViewModel : ObservableObject, IDisposable
{
    private readonly MilanorApiClient _client;
    private readonly string _actorId;
    private readonly IMilanorNavigator _navigator;
    /// <summary>
    /// Shared by every request of this page and cancelled once in Dispose; it is never reset, so a
    /// disposed page cannot issue new requests.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    private bool _disposed;
    private bool _isLoading;
    private int _publishedCount;
    private int _acceptedCount;
    private int _completedCount;
    private bool _hasTasks;
    private string _tasksEmptyText = "正在加载……";
    private string _statusText = string.Empty;
    private bool _statusIsError;
    private bool _statusIsSuccess;
    private string _displayName = string.Empty;
    private Bitmap? _avatar;
    private bool _isEditing;
    private string _nicknameDraft = string.Empty;
    private bool _savingProfile;

    public ObservableCollection<TaskCardViewModel> Tasks { get; } = [];

    public ProfileViewModel(
        MilanorApiClient client,
        string actorId,
        IMilanorNavigator navigator)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _actorId = actorId ?? throw new ArgumentNullException(nameof(actorId));
        _navigator = navigator ?? throw new ArgumentNullException(nameof(navigator));
        // Keeps HasTasks in step with each add or clear of the collection.
        Tasks.CollectionChanged += (_, _) =>
        {
            HasTasks = Tasks.Count > 0;
            OnPropertyChanged(nameof(HasTasks));
        };

        // Refresh shares the save gate, so it is disabled while a load or save is running.
        RefreshCommand = new AsyncRelayCommand(
            LoadAsync,
            () => CanSaveProfile);
        OpenAssistantCommand = new RelayCommand(_navigator.OpenAssistant);
        EditCommand = new RelayCommand(() =>
        {
            // The editor starts empty when no real name is set yet, rather than prefilled with the
            // fallback label.
            NicknameDraft = NeedsProfile ? string.Empty : DisplayName;
            IsEditing = true;
        });
        CancelEditCommand = new RelayCommand(() => IsEditing = false);
        SaveProfileCommand = new AsyncRelayCommand(
            SaveProfileAsync,
            () => CanSaveProfile);
        OpenWalletCommand = new RelayCommand(_navigator.OpenWallet);
        OpenSettingsCommand = new RelayCommand(_navigator.OpenSettings);
    }

    public string PageTitle => "桌面个人中心";

    public string PageSubtitle => "工作概览 · 任务进度 · 交付记录";

    public string TaskTitle => "我的工作记录";

    public string TaskSubtitle => "在桌面端集中查看发布、接取、交付与验收状态。";

    public string ActorLabel => "已登录：" + DisplayName;

    public string DisplayName =>
        NeedsProfile ? FallbackDisplayName : _displayName;

    /// <summary>
    /// Actor ids with either of these two prefixes get a generic label instead of the raw id; any
    /// other id is formatted through Display.Actor.
    /// </summary>
    private string FallbackDisplayName =>
        _actorId.StartsWith("wxmp:", StringComparison.Ordinal)
        || _actorId.StartsWith("wechat:", StringComparison.Ordinal)
            ? "未命名用户"
            : Display.Actor(_actorId);

    public string NicknameDraft
    {
        get => _nicknameDraft;
        set => SetProperty(ref _nicknameDraft, value);
    }
    public Bitmap? Avatar
    {
        get => _avatar;
        private set
        {
            // The previous bitmap is disposed only after the new value has been stored and
            // announced, so bindings never hold a disposed current image. Setting null releases
            // the current one.
            var previous = _avatar;
            SetProperty(ref _avatar, value);
            previous?.Dispose();
            OnPropertyChanged(nameof(HasAvatar));
        }
    }
    public bool HasAvatar => Avatar is not null;

    /// <summary>
    /// True when the name is empty or whitespace, or is just the actor id echoed back by the
    /// server.
    /// </summary>
    public bool NeedsProfile =>
        string.IsNullOrWhiteSpace(_displayName)
        || string.Equals(_displayName, _actorId, StringComparison.Ordinal);

    public bool IsEditing
    {
        get => _isEditing;
        private set => SetProperty(ref _isEditing, value);
    }

    public bool SavingProfile
    {
        get => _savingProfile;
        private set
        {
            if (SetProperty(ref _savingProfile, value))
            {
                NotifyProfileCommands();
            }
        }
    }

    /// <summary>
    /// The single gate for loading, saving and both commands; it is also false after Dispose.
    /// </summary>
    public bool CanSaveProfile => !IsLoading && !SavingProfile && !_disposed;

    public event EventHandler<string>? ProfileNameChanged;
    public RelayCommand EditCommand { get; }
    public RelayCommand CancelEditCommand { get; }
    public AsyncRelayCommand SaveProfileCommand { get; }
    public RelayCommand OpenWalletCommand { get; }
    public RelayCommand OpenSettingsCommand { get; }

    /// <summary>
    /// Takes the first character of the trimmed name, in upper case, for example A for " alice"; an
    /// empty name gives a question mark.
    /// </summary>
    public string Initial => DisplayName.Trim().FirstOrDefault(defaultValue: '?').ToString()
        .ToUpperInvariant();

    public string Subtitle => "共工协作参与者 · 已登录身份";

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (SetProperty(ref _isLoading, value))
            {
                NotifyProfileCommands();
            }
        }
    }
    public int PublishedCount
    {
        get => _publishedCount;
        private set => SetProperty(ref _publishedCount, value);
    }

    public int AcceptedCount
    {
        get => _acceptedCount;
        private set => SetProperty(ref _acceptedCount, value);
    }

    public int CompletedCount
    {
        get => _completedCount;
        private set => SetProperty(ref _completedCount, value);
    }
    public bool HasTasks
    {
        get => _hasTasks;
        private set => SetProperty(ref _hasTasks, value);
    }

    public string TasksEmptyText
    {
        get => _tasksEmptyText;
        private set => SetProperty(ref _tasksEmptyText, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public bool StatusIsError
    {
        get => _statusIsError;
        private set => SetProperty(ref _statusIsError, value);
    }

    public bool StatusIsSuccess
    {
        get => _statusIsSuccess;
        private set => SetProperty(ref _statusIsSuccess, value);
    }
    public AsyncRelayCommand RefreshCommand { get; }
    public RelayCommand OpenAssistantCommand { get; }

    /// <summary>
    /// Starts the profile and task requests together and waits for both, then applies the name, the
    /// counts and a rebuilt task list, and finally loads the avatar. If either request fails,
    /// nothing from this load is applied.
    /// </summary>
    public async Task LoadAsync()
    {
        if (!CanSaveProfile)
        {
            return;
        }

        IsLoading = true;
        try
        {
            var profileTask = _client.GetProfileAsync(_actorId, _cancellation.Token);
            var mineTask = _client.ListMineAsync(_cancellation.Token);
            await Task.WhenAll(profileTask, mineTask);
            var profile = await profileTask;
            var tasks = await mineTask;
            if (_disposed)
            {
                return;
            }

            ApplyProfile(profile);
            PublishedCount = profile.PublishedTaskCount;
            AcceptedCount = profile.AcceptedTaskCount;
            CompletedCount = profile.CompletedTaskCount;
            // Rebuilt in full on each load; every card opens its detail through the navigator.
            Tasks.Clear();
            foreach (var task in tasks)
            {
                Tasks.Add(new TaskCardViewModel(task, new TaskCardContext
                {
                    ActorId = _actorId,
                    OpenDetail = _navigator.OpenTaskDetail
                }));
            }

            HasTasks = Tasks.Count > 0;
            TasksEmptyText = "当前身份还没有任务记录，先去助手发布或接取一个任务吧。";
            // An avatar failure does not fail the load; the status turns into a warning instead.
            var avatarAvailable = await RefreshAvatarAsync(profile.AvatarUrl);
            if (!_disposed)
            {
                SetStatus(
                    avatarAvailable ? ActorLabel : "资料已读取，头像暂时无法加载。",
                    error: !avatarAvailable,
                    success: avatarAvailable);
            }
        }
        catch (OperationCanceledException) when (_disposed)
        {
            // Cancellation caused by Dispose ends silently. Other cancellations, such as from the
            // client, fall through to the general handler.
            return;
        }
        catch (Exception error) when (
            error is MilanorApiException
            or HttpRequestException
            or OperationCanceledException
            or JsonException)
        {
            if (_disposed)
            {
                return;
            }

            // An expired token is handed to the navigator instead of being shown as an error.
            if (error is MilanorApiException { IsUnauthorized: true })
            {
                _navigator.SessionExpired();
                return;
            }

            // Tasks from an earlier successful load stay visible; the empty text changes only when
            // nothing was loaded.
            if (!HasTasks)
            {
                TasksEmptyText = "暂时无法读取任务记录，请刷新重试。";
            }
            SetStatus("个人资料或任务记录刷新失败：" + error.Message, true);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void ApplyProfile(UserProfileResponse profile)
    {
        // Dependent properties and ProfileNameChanged fire only when the name actually changed.
        if (!SetProperty(ref _displayName, profile.DisplayName, nameof(DisplayName)))
        {
            return;
        }

        OnPropertyChanged(nameof(Initial));
        OnPropertyChanged(nameof(NeedsProfile));
        OnPropertyChanged(nameof(ActorLabel));
        ProfileNameChanged?.Invoke(this, DisplayName);
    }

    /// <summary>
    /// An empty URL clears the avatar and counts as success. Otherwise the bytes are fetched by
    /// actor id, with the URL serving only as a presence flag. Any of the listed failures returns
    /// false and leaves the previous bitmap in place.
    /// </summary>
    private async Task<bool> RefreshAvatarAsync(string avatarUrl)
    {
        if (string.IsNullOrWhiteSpace(avatarUrl))
        {
            Avatar = null;
            return true;
        }

        try
        {
            var bytes = await _client.GetAvatarBytesAsync(_actorId, _cancellation.Token);
            if (_disposed)
            {
                return false;
            }
            using var stream = new MemoryStream(bytes);
            Avatar = new Bitmap(stream);
            return true;
        }
        catch (Exception error) when (error is MilanorApiException
            or HttpRequestException
            or OperationCanceledException
            or IOException
            or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Uploads a local image file as base64 with a MIME type guessed from its extension and a fresh
    /// request key, then applies the returned profile and reloads the avatar preview.
    /// </summary>
    public async Task UploadAvatarAsync(string path)
    {
        if (!CanSaveProfile)
        {
            return;
        }

        SavingProfile = true;
        try
        {
            var file = new FileInfo(path);
            // The limit is 1,048,576 bytes: a file of exactly that size is accepted, one byte more
            // is rejected. A missing file throws an IOException, which is reported below.
            if (file.Length > 1024 * 1024)
            {
                SetStatus("头像不能超过 1 MB。", true);
                return;
            }
            var bytes = await File.ReadAllBytesAsync(path, _cancellation.Token);
            // The extension is lower-cased first, so .PNG maps to png; every extension other than
            // png and webp is labelled as jpeg.
            var mime = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".png" => "image/png",
                ".webp" => "image/webp",
                _ => "image/jpeg"
            };
            var profile = await _client.UploadAvatarAsync(
                _actorId,
                new UploadAvatarRequest(mime, Convert.ToBase64String(bytes)),
                $"desktop-avatar-{Guid.NewGuid():N}",
                _cancellation.Token);
            if (_disposed)
            {
                return;
            }
            ApplyProfile(profile);
            var avatarAvailable = await RefreshAvatarAsync(profile.AvatarUrl);
            if (!_disposed)
            {
                SetStatus(avatarAvailable ? "头像已更新。" : "头像已保存，预览暂时无法加载。", success: true);
            }
        }
        catch (OperationCanceledException) when (_disposed)
        {
            return;
        }
        catch (Exception error) when (error is MilanorApiException
            or HttpRequestException
            or IOException
            or OperationCanceledException
            or ArgumentException
            or JsonException)
        {
            if (!_disposed)
            {
                ReportProfileWriteError(error);
            }
        }
        finally
        {
            // After Dispose the flag is left as it is, which avoids raising notifications on a
            // disposed page.
            if (!_disposed)
            {
                SavingProfile = false;
            }
        }
    }

    /// <summary>
    /// Sends the trimmed draft with a fresh request key and closes the editor only on success, so a
    /// failed save keeps the draft for another try.
    /// </summary>
    private async Task SaveProfileAsync()
    {
        if (!CanSaveProfile)
        {
            return;
        }

        SavingProfile = true;
        try
        {
            var nickname = NicknameDraft.Trim();
            var profile = await _client.UpdateProfileAsync(
                _actorId,
                nickname,
                $"desktop-profile-{Guid.NewGuid():N}",
                _cancellation.Token);
            if (_disposed)
            {
                return;
            }

            ApplyProfile(profile);
            IsEditing = false;
            SetStatus("资料已保存，共工其他页面将显示新的名称。", success: true);
        }
        catch (OperationCanceledException) when (_disposed)
        {
            return;
        }
        catch (Exception error) when (error is MilanorApiException
            or HttpRequestException
            or OperationCanceledException
            or JsonException)
        {
            if (!_disposed)
            {
                ReportProfileWriteError(error);
            }
        }
        finally
        {
            if (!_disposed)
            {
                SavingProfile = false;
            }
        }
    }

    /// <summary>
    /// An unauthorized error ends the session through the navigator; any other error shows its
    /// message as an error status.
    /// </summary>
    private void ReportProfileWriteError(Exception error)
    {
        if (error is MilanorApiException { IsUnauthorized: true })
        {
            _navigator.SessionExpired();
            return;
        }

        SetStatus(error.Message, true);
    }

    /// <summary>
    /// Both commands depend on CanSaveProfile, so each change of the loading or saving flag must
    /// re-query them.
    /// </summary>
    private void NotifyProfileCommands()
    {
        OnPropertyChanged(nameof(CanSaveProfile));
        RefreshCommand.RaiseCanExecuteChanged();
        SaveProfileCommand.RaiseCanExecuteChanged();
    }

    private void SetStatus(string text, bool error = false, bool success = false)
    {
        StatusText = text;
        StatusIsError = error;
        StatusIsSuccess = success;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set first so CanSaveProfile turns false and pending continuations drop their results
        // before the requests are cancelled.
        _disposed = true;
        Avatar = null;
        _cancellation.Cancel();
        _cancellation.Dispose();
    }
}
