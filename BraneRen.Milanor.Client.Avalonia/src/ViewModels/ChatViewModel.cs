/*
 * View models for chat messages that let the user pick a task, review a proposed change to a task
 * before confirming it, and edit reward stages and tiers. A task choice wraps a caller-supplied
 * async callback in a command, and the picker copies its choices into an observable collection for
 * binding. The action message keeps an editable title, description and reason. Any edit clears the
 * confirmation and issues a new operation id, so a confirmation always refers to the values
 * currently shown. Complete and Invalidate lock the card through CanAct. The reward editors expose
 * string-backed fields with fixed option lists and a replaceable remove command.
 */
using System.Collections.ObjectModel;
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Client.Avalonia.ViewModels;

public sealed class AssistantTaskChoice
{
    public AssistantTaskChoice(
        string title,
        string detail,
        Func<Task> choose)
    {
        Title = title;
        Detail = detail;
        ChooseCommand = new AsyncRelayCommand(choose);
    }

    public string Title { get; }

    public string Detail { get; }

    public AsyncRelayCommand ChooseCommand { get; }
}

public sealed class AssistantTaskPickerMessageViewModel
{
    public AssistantTaskPickerMessageViewModel(IEnumerable<AssistantTaskChoice> choices)
    {
        Choices = new ObservableCollection<AssistantTaskChoice>(choices);
    }

    public string Header => "请选择要处理的任务";

    public ObservableCollection<AssistantTaskChoice> Choices { get; }
}

public sealed class AssistantTaskActionMessageViewModel : ObservableObject
{
    private string _title;
    private string _description;
    private bool _confirmed;
    private bool _completed;
    private bool _stale;
    private string _reason = string.Empty;

    /// <summary>
    /// Starts as the desktop-action prefix plus a GUID in 32-hex-digit form. Changed replaces it on
    /// every real edit, so each distinct set of edited values carries its own id.
    /// </summary>
    public string OperationId { get; private set; }
        = $"desktop-action:{Guid.NewGuid():N}";

    public AssistantTaskActionMessageViewModel(
        TaskResponse task,
        string toolName,
        string title,
        string description,
        string reason,
        Func<AssistantTaskActionMessageViewModel, Task> confirm)
    {
        Task = task;
        ToolName = toolName;
        _title = title;
        _description = description;
        _reason = reason;
        // The callback receives this message itself, so the handler can read the edited fields and
        // OperationId and then call Complete or Invalidate.
        ConfirmCommand = new AsyncRelayCommand(() => confirm(this));
    }

    public TaskResponse Task { get; }

    public string ToolName { get; }

    public bool IsUpdate => ToolName == "update_task";

    public bool IsCancel => ToolName == "cancel_task";

    /// <summary>
    /// Only IsUpdate is checked, so any tool name other than update_task shows the cancel header.
    /// </summary>
    public string Header => IsUpdate ? "确认修改任务" : "确认取消任务";

    /// <summary>
    /// Shows the task as it was read, including its revision, so the user can compare it with the
    /// editable Title and Description.
    /// </summary>
    public string Original => $"当前任务：{Task.Title}\n{Task.Description}\n任务编号：{Task.Id} · 已读取版本：{Task.Revision}";

    public string Title
    {
        get => _title;
        set
        {
            // SetProperty returns true only when the value actually differs. Assigning the same
            // text keeps the confirmation and the operation id.
            if (SetProperty(ref _title, value))
            {
                Changed();
            }
        }
    }

    public string Description
    {
        get => _description;
        set
        {
            if (SetProperty(ref _description, value))
            {
                Changed();
            }
        }
    }

    public string Reason
    {
        get => _reason;
        set
        {
            if (SetProperty(ref _reason, value))
            {
                Changed();
            }
        }
    }

    public bool Confirmed
    {
        get => _confirmed;
        set => SetProperty(ref _confirmed, value);
    }

    public bool Completed
    {
        get => _completed;
        private set
        {
            SetProperty(ref _completed, value);
            // CanAct is computed, so its change is raised by hand. It is raised even when
            // SetProperty found no change.
            OnPropertyChanged(nameof(CanAct));
        }
    }

    public bool Stale
    {
        get => _stale;
        private set
        {
            SetProperty(ref _stale, value);
            OnPropertyChanged(nameof(CanAct));
        }
    }

    /// <summary>
    /// Once a card is completed or stale it cannot be acted on. Neither flag can be set back to
    /// false from outside the class.
    /// </summary>
    public bool CanAct => !Completed && !Stale;

    public AsyncRelayCommand ConfirmCommand { get; }

    public void Complete()
    {
        Completed = true;
    }

    public void Invalidate()
    {
        Stale = true;
    }

    /// <summary>
    /// Any edit withdraws an earlier confirmation and creates a new OperationId. The user must
    /// confirm again, and the new values are told apart from the old ones.
    /// </summary>
    private void Changed()
    {
        Confirmed = false;
        OperationId = "desktop-action:" + Guid.NewGuid().ToString("N");
    }
}

public sealed class RewardStageEditorViewModel : ObservableObject
{
    /// <summary>
    /// Fixed at construction: the prefix plus the first eight hex characters of a new GUID.
    /// </summary>
    public string Key { get; } = "stage-" + Guid.NewGuid().ToString("N")[..8];
    public string Name { get => _name; set => SetProperty(ref _name, value); }
    public string Amount { get => _amount; set => SetProperty(ref _amount, value); }
    public string Trigger { get => _trigger; set => SetProperty(ref _trigger, value); }
    public string ReleaseMode { get => _release; set => SetProperty(ref _release, value); }
    public string AmountType { get => _amountType; set => SetProperty(ref _amountType, value); }
    public string RequiredArtifactKey
    {
        get => _artifactKey;
        set => SetProperty(ref _artifactKey, value);
    }
    /// <summary>
    /// Options for the Trigger, ReleaseMode and AmountType pickers. Each default below is the first
    /// entry of its list.
    /// </summary>
    public IReadOnlyList<string> Triggers { get; } = ["DeliveryAccepted", "Manual"];
    public IReadOnlyList<string> ReleaseModes { get; } = ["auto", "manual"];
    public IReadOnlyList<string> AmountTypes { get; } = ["fixed", "percent"];
    /// <summary>
    /// Amount starts as the string "0" and RequiredArtifactKey starts empty, so no parsing or
    /// validation happens in this class.
    /// </summary>
    private string _name = "交付验收"; private string _amount = "0"; private string _trigger = "DeliveryAccepted";
    private string _release = "auto"; private string _amountType = "fixed"; private string _artifactKey = string.Empty;
    /// <summary>
    /// Does nothing until a command is assigned through the public setter.
    /// </summary>
    public RelayCommand RemoveCommand { get; set; } = new(() => { });
}

public sealed class RewardTierEditorViewModel : ObservableObject
{
    /// <summary>
    /// From is an int starting at 1, while To starts empty and UnitAmount starts at "0"; both of
    /// these stay strings here.
    /// </summary>
    public int From { get => _from; set => SetProperty(ref _from, value); }
    public string To { get => _to; set => SetProperty(ref _to, value); }
    public string UnitAmount { get => _unit; set => SetProperty(ref _unit, value); }
    private int _from = 1;
    private string _to = string.Empty; private string _unit = "0";
    public RelayCommand RemoveCommand { get; set; } = new(() => { });
}
