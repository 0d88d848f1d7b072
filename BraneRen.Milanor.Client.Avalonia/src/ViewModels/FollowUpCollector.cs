/*
 * View models for a chat-style task flow: follow-up forms built from server interaction steps,
 * plain chat lines, and cards for supplier task matches, task detail and a work checklist.
 * FollowUpStepViewModel picks an input kind for each step, holds what the user enters, and in
 * Collect checks it and turns it into one labeled text value. FollowUpMessageViewModel creates one
 * step view model per InteractionStep, collects them all on submit, reports missing or invalid
 * answers through its status callback, and otherwise sends one combined message through the submit
 * delegate. The supplier message types copy task fields into display text and wrap the given
 * callbacks as commands.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Client.Avalonia.ViewModels;

/// <summary>
/// One checkbox of a multi_choice step; Collect reads IsChecked and joins the Label, not the Value.
/// </summary>
public sealed class ChoiceOptionViewModel(string value, string label) : ObservableObject
{
    private bool _isChecked;
    public string Value { get; } = value;
    public string Label { get; } = label;
    public bool IsChecked
    {
        get => _isChecked;
        set => SetProperty(ref _isChecked, value);
    }
}

public sealed class FollowUpStepViewModel : ObservableObject
{
    private string _text = string.Empty;
    private DateTime? _date;
    private TimeSpan? _time;
    private DateTime? _rangeStartDate;
    private TimeSpan? _rangeStartTime;
    private DateTime? _rangeEndDate;
    private TimeSpan? _rangeEndTime;
    private string? _selectedOption;
    private bool _isInvalid;

    public FollowUpStepViewModel(InteractionStep step, int index)
    {
        ArgumentNullException.ThrowIfNull(step);
        // A step without an id gets one from its 1-based position, e.g. index 0 gives "step-1",
        // and a missing FieldPath reuses that id.
        StepId = string.IsNullOrWhiteSpace(step.StepId) ? $"step-{index + 1}" : step.StepId;
        FieldPath = string.IsNullOrWhiteSpace(step.FieldPath) ? StepId : step.FieldPath;
        Question = string.IsNullOrWhiteSpace(step.Question) ? "请补充信息" : step.Question;
        HelpText = step.HelpText ?? string.Empty;
        Required = step.Required;
        InputType = NormalizeInputType(step);
        // Options with a blank Value are dropped before both lists are built, so Options and
        // MultiOptions hold the same entries in the same order, with a blank Label shown as the
        // Value. Options keeps only display text, so a single choice yields the label, not the
        // value.
        var options = (step.Options ?? Array.Empty<TemplateOption>()).Where(option => !string.IsNullOrWhiteSpace(option.Value)).ToList();
        Options = new ObservableCollection<string>(options.Select(option =>
            string.IsNullOrWhiteSpace(option.Label) ? option.Value : option.Label));
        MultiOptions = new ObservableCollection<ChoiceOptionViewModel>(options.Select(option =>
            new ChoiceOptionViewModel(option.Value, string.IsNullOrWhiteSpace(option.Label) ? option.Value : option.Label)));
        Watermark = InputType switch
        {
            "people_count" => "请输入人数",
            "number" => "请输入数量",
            "money" => "请输入金额",
            "link" => "请输入链接地址",
            "date" or "date_time" => "例如 2026-11-02 14:00",
            _ => "请填写" + FieldPath
        };
        // Preset times let a date picked alone give a usable time: 18:00 for date_time, and 09:00
        // to 18:00 for a range. Plain date steps start with no time.
        if (InputType == "date_time")
        {
            _time = new TimeSpan(18, 0, 0);
        }
        else if (InputType == "date_time_range")
        {
            _rangeStartTime = new TimeSpan(9, 0, 0);
            _rangeEndTime = new TimeSpan(18, 0, 0);
        }
    }

    public string StepId { get; }
    public string FieldPath { get; }
    public string Question { get; }
    public string HelpText { get; }
    public bool HasHelpText => !string.IsNullOrWhiteSpace(HelpText);
    public bool Required { get; }
    public string InputType { get; }
    public string Watermark { get; }
    public ObservableCollection<string> Options { get; }
    public ObservableCollection<ChoiceOptionViewModel> MultiOptions { get; }
    /// <summary>
    /// The choice views need options; a choice step whose options were all dropped falls through to
    /// the text box via ShowText.
    /// </summary>
    public bool ShowSingleChoice => InputType == "single_choice" && Options.Count > 0;
    public bool ShowMultiChoice => InputType == "multi_choice" && MultiOptions.Count > 0;
    public bool ShowDateRange => InputType == "date_time_range";
    public bool ShowDateOnly => InputType == "date";
    public bool ShowDateTime => InputType == "date_time";
    public bool ShowDate => ShowDateOnly || ShowDateTime;
    public bool ShowNumber => InputType is "people_count" or "number" or "money";
    public bool ShowTextArea => InputType == "textarea";
    /// <summary>
    /// ShowText is the fallback for every kind not matched above, including "text", "link" and
    /// unknown types.
    /// </summary>
    public bool ShowText => !(ShowSingleChoice || ShowMultiChoice || ShowDateRange || ShowDate || ShowNumber || ShowTextArea);
    /// <summary>
    /// The invalid mark is cleared only when SetProperty reports a change; Collect sets it again on
    /// the next submit.
    /// </summary>
    public string Text { get => _text; set { if (SetProperty(ref _text, value)) IsInvalid = false; } }
    public DateTime? Date { get => _date; set { if (SetProperty(ref _date, value)) IsInvalid = false; } }
    public TimeSpan? Time { get => _time; set { if (SetProperty(ref _time, value)) IsInvalid = false; } }
    public DateTime? RangeStartDate { get => _rangeStartDate; set { if (SetProperty(ref _rangeStartDate, value)) IsInvalid = false; } }
    public TimeSpan? RangeStartTime { get => _rangeStartTime; set { if (SetProperty(ref _rangeStartTime, value)) IsInvalid = false; } }
    public DateTime? RangeEndDate { get => _rangeEndDate; set { if (SetProperty(ref _rangeEndDate, value)) IsInvalid = false; } }
    public TimeSpan? RangeEndTime { get => _rangeEndTime; set { if (SetProperty(ref _rangeEndTime, value)) IsInvalid = false; } }
    public string? SelectedOption { get => _selectedOption; set { if (SetProperty(ref _selectedOption, value)) IsInvalid = false; } }
    public bool IsInvalid { get => _isInvalid; set => SetProperty(ref _isInvalid, value); }

    /// <summary>
    /// Returns Missing when a required answer is empty, Invalid with an error text when an answer
    /// is present but unusable, and Ok otherwise; an optional empty answer is Ok with an empty
    /// value. The branches follow the Show flags in a fixed order, so the first matching kind
    /// decides how the step is read. The empty and failing paths set IsInvalid to match the result.
    /// </summary>
    public FollowUpStepResult Collect(out string label, out string value, out string? error)
    {
        label = string.IsNullOrWhiteSpace(Question) ? FieldPath : Question;
        value = string.Empty;
        error = null;
        if (ShowDateRange)
        {
            if (RangeStartDate is null && RangeEndDate is null)
            {
                IsInvalid = Required;
                return Required ? FollowUpStepResult.Missing : FollowUpStepResult.Ok;
            }

            // Choosing only one end is Invalid even for an optional step.
            if (RangeStartDate is null || RangeEndDate is null)
            {
                IsInvalid = true;
                error = label + "需要同时选择开始和结束日期";
                return FollowUpStepResult.Invalid;
            }

            // A missing start time counts as 00:00 and a missing end time as 23:59, so a range
            // from one day to the next with no times chosen runs from midnight to 23:59 of the
            // second day.
            var start = CombineDateAndTime(RangeStartDate.Value, RangeStartTime ?? TimeSpan.Zero);
            var end = CombineDateAndTime(RangeEndDate.Value, RangeEndTime ?? new TimeSpan(23, 59, 0));
            // Equal start and end pass; only an end strictly earlier than the start is rejected.
            if (end < start)
            {
                IsInvalid = true;
                error = label + "的结束时间需要晚于开始时间";
                return FollowUpStepResult.Invalid;
            }

            // Unlike the single-date branch, the range is formatted under the current culture, so
            // its "/" and ":" follow that culture's separators.
            value = $"{start:yyyy/MM/dd HH:mm} 至 {end:yyyy/MM/dd HH:mm}";
            return FollowUpStepResult.Ok;
        }
        if (ShowDate)
        {
            if (Date is null)
            {
                IsInvalid = Required;
                return Required ? FollowUpStepResult.Missing : FollowUpStepResult.Ok;
            }
            // A date-only step has no preset time, and its output drops the time part in any case.
            var combined = CombineDateAndTime(Date.Value, Time ?? TimeSpan.Zero);
            value = ShowDateTime ? combined.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture)
                                 : combined.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
            return FollowUpStepResult.Ok;
        }
        if (ShowMultiChoice)
        {
            var selected = MultiOptions.Where(option => option.IsChecked).Select(option => option.Label).ToList();
            if (selected.Count == 0)
            {
                IsInvalid = Required;
                return Required ? FollowUpStepResult.Missing : FollowUpStepResult.Ok;
            }
            value = string.Join("、", selected);
            return FollowUpStepResult.Ok;
        }
        if (ShowSingleChoice)
        {
            if (string.IsNullOrWhiteSpace(SelectedOption))
            {
                IsInvalid = Required;
                return Required ? FollowUpStepResult.Missing : FollowUpStepResult.Ok;
            }
            value = SelectedOption;
            return FollowUpStepResult.Ok;
        }
        // Text, number, link and textarea steps all end here; surrounding spaces are removed both
        // for the emptiness check and in the value kept.
        var trimmed = Text.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            IsInvalid = Required;
            return Required ? FollowUpStepResult.Missing : FollowUpStepResult.Ok;
        }
        // Number kinds are parsed with the current culture and NumberStyles.Number, which allows a
        // sign and thousands separators, e.g. "1,200" under an English culture; the value kept is
        // the trimmed text, not the parsed number.
        if (ShowNumber && !decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.CurrentCulture, out _))
        {
            IsInvalid = true;
            error = label + "需要填写数字";
            return FollowUpStepResult.Invalid;
        }
        value = trimmed;
        return FollowUpStepResult.Ok;
    }

    private static DateTime CombineDateAndTime(DateTime date, TimeSpan time)
    {
        // Marks the result as local time so formatting treats it as the user's clock; no time zone
        // conversion takes place.
        return DateTime.SpecifyKind(date.Date.Add(time), DateTimeKind.Local);
    }

    private static string NormalizeInputType(InteractionStep step)
    {
        // An explicit InputType wins after trimming and lowercasing; only when it is blank is the
        // kind guessed from FieldPath.
        var inputType = (step.InputType ?? string.Empty).Trim().ToLowerInvariant();
        if (!string.IsNullOrWhiteSpace(inputType)) return inputType;
        var path = (step.FieldPath ?? string.Empty).ToLowerInvariant();
        // The people checks run before the time check, so a path containing both "people" and
        // "time" becomes people_count.
        if (path.Contains("participant_count", StringComparison.Ordinal) || path.Contains("people", StringComparison.Ordinal) || path.Contains("人数", StringComparison.Ordinal)) return "people_count";
        // Any path containing "time" or "date" anywhere, such as "start_time", is treated as
        // date_time.
        if (path.Contains("time", StringComparison.Ordinal) || path.Contains("date", StringComparison.Ordinal)) return "date_time";
        return "text";
    }

}

public sealed class ChatMessageViewModel(string text, bool isUser = false, bool isThinking = false)
{
    public string Text { get; } = text;
    public bool IsUser { get; } = isUser;
    public bool IsThinking { get; } = isThinking;
}

public sealed class FollowUpMessageViewModel
{
    private readonly Func<string, Task> _submit;

    public FollowUpMessageViewModel(IEnumerable<InteractionStep> steps, Func<string, Task> submit, Action<string, bool> reportStatus)
    {
        ArgumentNullException.ThrowIfNull(steps);
        _submit = submit ?? throw new ArgumentNullException(nameof(submit));
        ArgumentNullException.ThrowIfNull(reportStatus);
        var index = 0;
        foreach (var step in steps)
        {
            Steps.Add(new FollowUpStepViewModel(step, index));
            index++;
        }
        // Every step is collected before deciding, so all faulty steps get marked at once; missing
        // answers are reported first, then invalid ones, and nothing is sent unless at least one
        // step produced a line.
        SubmitCommand = new AsyncRelayCommand(async () =>
        {
            var lines = new List<string>();
            var missing = new List<string>();
            var invalid = new List<string>();
            foreach (var step in Steps)
            {
                var result = step.Collect(out var label, out var value, out var error);
                if (result == FollowUpStepResult.Missing) missing.Add(label);
                else if (result == FollowUpStepResult.Invalid)
                {
                    if (!string.IsNullOrWhiteSpace(error)) invalid.Add(error);
                }
                else lines.Add("- " + label + "：" + value);
            }
            if (missing.Count > 0) { reportStatus("请先补充：" + string.Join("、", missing), true); return; }
            if (invalid.Count > 0) { reportStatus(string.Join("；", invalid), true); return; }
            if (lines.Count == 0) { reportStatus("请至少补充一项信息后再继续。", true); return; }
            // The answers go out as one message: a fixed lead line, then one "- label：value" line
            // per answered step, joined with the platform newline.
            await _submit(
                "我已一次补充以下信息，请继续整理任务：" + Environment.NewLine + string.Join(Environment.NewLine, lines))
                .ConfigureAwait(true);
        });
    }

    public ObservableCollection<FollowUpStepViewModel> Steps { get; } = [];
    public AsyncRelayCommand SubmitCommand { get; }
}

public sealed class SupplierMatchesMessageViewModel
{
    public SupplierMatchesMessageViewModel(
        IEnumerable<TaskCardViewModel> cards,
        string? header = null,
        string? note = null)
    {
        ArgumentNullException.ThrowIfNull(cards);
        foreach (var card in cards)
        {
            Cards.Add(card);
        }
        // A null header is built from the number of cards copied in; an empty card list still
        // gives a header, with a count of zero.
        Header = header ?? (Cards.Count == 1
            ? "找到 1 个可能适合的任务"
            : $"找到 {Cards.Count} 个可能适合的任务");
        Note = note ?? "先查看详情，再确认是否接取";
    }

    public ObservableCollection<TaskCardViewModel> Cards { get; } = [];
    public string Header { get; }
    public string Note { get; }
}

public sealed class SupplierDetailMessageViewModel
{
    public SupplierDetailMessageViewModel(
        TaskResponse task,
        IEnumerable<string> checklist,
        Func<Task> confirmClaim)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(confirmClaim);
        Title = task.Title;
        Description = task.Description;
        // The amount is shown only when it is above zero; a zero, negative or null reward shows a
        // fixed text saying the reward follows the task description.
        StatusLine = task.RewardAmount is > 0
            ? "任务状态：" + Display.Status(task.Status) + " · 奖励：" + Display.Money(task.RewardAmount, task.RewardCurrency)
            : "任务状态：" + Display.Status(task.Status) + " · 奖励：按任务说明";
        foreach (var item in checklist)
        {
            Checklist.Add(item);
        }
        ConfirmCommand = new AsyncRelayCommand(confirmClaim);
    }

    public string Title { get; }
    public string Description { get; }
    public string StatusLine { get; }
    public string Header => "任务详情";
    public string Note => "确认后才会接取";
    public ObservableCollection<string> Checklist { get; } = [];
    public AsyncRelayCommand ConfirmCommand { get; }
}

public sealed class SupplierWorkMessageViewModel
{
    public SupplierWorkMessageViewModel(
        TaskResponse task,
        IEnumerable<string> checklist,
        Action? openDetail = null)
    {
        ArgumentNullException.ThrowIfNull(task);
        Title = task.Title;
        // The command is created even without a callback and then does nothing when run.
        OpenDetailCommand = new RelayCommand(() => openDetail?.Invoke());
        foreach (var item in checklist)
        {
            Checklist.Add(item);
        }
    }

    public string Header => "接单执行清单";
    public string Note => "任务已接取";
    public string Title { get; }
    public ObservableCollection<string> Checklist { get; } = [];
    public RelayCommand OpenDetailCommand { get; }
}
