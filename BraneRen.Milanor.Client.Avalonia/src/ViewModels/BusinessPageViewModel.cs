/*
 * Base for page view models that run one API call at a time and show its outcome in a shared
 * status line. Subclasses pass work to RunAsync, which sets IsBusy, awaits the work, turns known
 * API, network, parsing and cancellation failures into StatusText and StatusIsError, and hands
 * unauthorized responses to the navigator. Token comes from a source owned by the instance;
 * Dispose cancels it, and after that RunAsync starts nothing and writes no status.
 */
using System.Net.Http;
using System.Text.Json;
using BraneRen.Milanor.Client.Avalonia.Services;
using BraneRen.Milanor.Client.Core;

namespace BraneRen.Milanor.Client.Avalonia.ViewModels;

public abstract class BusinessPageViewModel : ObservableObject, IDisposable
{
    private readonly CancellationTokenSource _lifetime = new();
    private bool _isBusy;
    private string _statusText = string.Empty;
    private bool _statusIsError;

    protected BusinessPageViewModel(MilanorApiClient client, IMilanorNavigator navigator)
    {
        Client = client;
        Navigator = navigator;
    }

    protected MilanorApiClient Client { get; }
    protected IMilanorNavigator Navigator { get; }
    protected CancellationToken Token => _lifetime.Token;
    protected bool IsDisposed { get; private set; }

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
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

    protected void Report(string text, bool error = false)
    {
        StatusText = text;
        StatusIsError = error;
    }

    protected async Task RunAsync(Func<Task> action, string? success = null)
    {
        // A second call while one is running returns at once without running its action, so a
        // repeated click cannot start the same request twice.
        if (IsDisposed || IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the status and busy setters
            // after the await run where the call started.
            await action().ConfigureAwait(true);
            if (!IsDisposed && success is not null)
            {
                Report(success);
            }
        }
        catch (OperationCanceledException) when (IsDisposed)
        {
        }
        catch (MilanorApiException exception) when (exception.IsUnauthorized)
        {
            // An unauthorized API error goes to the navigator instead of the status line; IsBusy
            // is still cleared in finally.
            Navigator.SessionExpired();
        }
        catch (Exception exception) when (exception is MilanorApiException or HttpRequestException or OperationCanceledException or JsonException or FormatException or ArgumentException or IOException)
        {
            if (!IsDisposed)
            {
                // A cancellation that did not come from disposal is shown as a timeout asking the
                // user to refresh before retrying, because the server may still be processing the
                // request.
                Report(exception is OperationCanceledException
                    ? "请求超时，结果可能仍在处理中。请先刷新确认，再决定是否重试。"
                    : exception.Message, true);
            }
        }
        finally
        {
            if (!IsDisposed)
            {
                IsBusy = false;
            }
        }
    }

    protected static string NewOperation(string prefix)
    {
        // For example, prefix "claim" gives "desktop-claim-" followed by 32 hex digits, since the
        // N format drops the hyphens.
        return $"desktop-{prefix}-{Guid.NewGuid():N}";
    }

    public virtual void Dispose()
    {
        if (IsDisposed)
        {
            return;
        }

        IsDisposed = true;
        _lifetime.Cancel();
        _lifetime.Dispose();
    }
}
