/*
 * Two ICommand implementations that wrap delegates for view-model bindings. CanExecuteChanged is
 * raised only through RaiseCanExecuteChanged. The async command also raises it around each run, so
 * a bound control stays disabled while the run is in progress. It routes failures to
 * ExecutionFailed instead of letting them escape from async void.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Windows.Input;
using Avalonia.Media;
using BraneRen.Milanor.Client.Core;
using BraneRen.Milanor.Client.Avalonia.Services;
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Client.Avalonia.ViewModels;

public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// Without a predicate the command is always executable.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter)
    {
        // Execute checks again, so a call that comes in after the state changed does nothing.
        if (CanExecute(parameter))
        {
            _execute();
        }
    }

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}

public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    private bool _isRunning;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public event EventHandler<Exception>? ExecutionFailed;

    public bool IsRunning => _isRunning;

    public bool CanExecute(object? parameter) =>
        !_isRunning && (_canExecute?.Invoke() ?? true);

    /// <summary>
    /// async void is required by ICommand. Every exception is caught, so without an ExecutionFailed
    /// subscriber the error is dropped.
    /// </summary>
    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        // The flag is set and announced before the first await, which blocks a second run started
        // while this one is in progress.
        _isRunning = true;
        RaiseCanExecuteChanged();
        try
        {
            await _execute();
        }
        catch (Exception error)
        {
            ExecutionFailed?.Invoke(this, error);
        }
        finally
        {
            // The flag is reset in finally, so a failed run re-enables the command too.
            _isRunning = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
