using System.Globalization;
using BraneRen.Milanor.Client.Core;
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Client.Avalonia.ViewModels;

public sealed partial class AssistantViewModel
{
    /// <summary>
    /// Sends the composer text, or the summary a follow-up card hands in. The local router picks
    /// the flow: conversation and tool routes are handled by HandleConversationIntentAsync, the
    /// supplier route goes to the supplier assistant, and the requester route to task intake,
    /// whose answer becomes a follow-up card, a topic question or the publish card.
    /// </summary>
    private async Task SendAsync(string? text = null)
    {
        var message = (text ?? InputText).Trim();
        if (_disposed || message.Length == 0 || !CanChangeConversation) return;
        if (text is null) InputText = string.Empty;
        _isSending = true; SendButtonText = "发送中…"; OnPropertyChanged(nameof(CanChangeConversation));
        AppendMessage(new ChatMessageViewModel(message, true, false));
        AppendMessage(new ChatMessageViewModel("正在整理你的需求……", false, true));
        SetStatus("正在理解你的需求……");
        try
        {
            var mode = _supplierMode ? "supplier" : _intakeRunId is not null ? "requester" : "auto";
            var intent = await _local.RouteIntentAsync(new AssistantIntentRequest(message, mode, "local", ConversationId, Slice(_conversationHistory, 24), _currentTaskId), _cancellation.Token);
            if (_disposed || await HandleConversationIntentAsync(intent, message) || _disposed) return;
            RemoveThinking();
            if (intent.Route == "supplier")
            {
                await SendSupplierRequestAsync(message, appendUserMessage: false);
                return;
            }
            var intake = await _local.IntakeAsync(new TaskIntakeRequest(message, _intakeRunId?.ToString("D"), _latestAnalysis?.TaskTypeKey, "local", ConversationId, Slice(_conversationHistory, 24)), _cancellation.Token);
            if (_disposed) return;
            _intakeRunId = intake.IntakeRunId; _supplierMode = false;
            _conversationHistory.Add(new("user", message));
            if (intake.Decision is "confirm_topic_switch" or "confirm_intent") { ShowTopicConfirmation(intake); return; }
            var reply = intake.Analysis.Reply ?? intake.Analysis.Explanation;
            if (!string.IsNullOrWhiteSpace(reply)) { AppendMessage(new ChatMessageViewModel(reply, false, false)); _conversationHistory.Add(new("assistant", reply)); }
            RenderSuggestion(new(intake.Analysis, intake.Template?.Key, intake.Template?.Id, intake.InteractionSteps, intake.FollowUpQuestion, intake.Analysis.CanAutoPublish, intake.DraftRequirementsJson, intake.DraftDeliverySpecJson));
        }
        catch (Exception error) when (error is MilanorApiException or HttpRequestException or OperationCanceledException or InvalidOperationException or System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
        { if (!_disposed) HandleAssistantError(error); }
        finally
        {
            _isSending = false;
            if (!_disposed) { RemoveThinking(); SendButtonText = "发送"; OnPropertyChanged(nameof(CanChangeConversation)); }
        }
    }

    /// <summary>
    /// Two steps: without a preview the edited draft is checked by the server and shown for
    /// review; with a confirmed preview that reviewed draft is published. A result that arrives
    /// after an edit or for another intake run is dropped.
    /// </summary>
    private async Task PublishAsync()
    {
        if (_disposed || !HasSuggestion || !CanChangeConversation) return;
        var operationId = _publishOperationId; var intakeRunId = _intakeRunId;
        _isPublishing = true; OnPropertyChanged(nameof(CanChangeConversation));
        try
        {
            if (_publicationPreview is not { } preview)
            {
                var (claim, reward) = BuildPublicationPolicies();
                // Only fixed and per-person rewards carry an amount; BuildPublicationPolicies has
                // already checked it.
                decimal? amount = RewardMode is "Fixed" or "PerPerson" ? decimal.Parse(SuggestedReward, NumberStyles.Number, CultureInfo.CurrentCulture) : null;
                var analysis = _latestAnalysis;
                SetStatus("正在由服务端核对发布草案……");
                var validation = await _client.ValidateDraftAsync(new TaskDraftRequest(SuggestedTitle.Trim(), SuggestedDescription.Trim(), analysis?.TaskTypeKey ?? "generic", analysis?.TemplateVersionId, analysis?.RequirementsJson ?? "{}", analysis?.DeliverySpecJson, amount, SelectedCurrency, claim, reward), _cancellation.Token);
                if (!IsCurrentPublication(operationId, intakeRunId)) return;
                if (!validation.IsValid) { SetStatus("发布草案未通过核对：" + string.Join("；", validation.Issues.Select(issue => issue.Message)), error: true); return; }
                SetPublicationPreview(validation);
                SetStatus("请核对服务端返回的发布草案，勾选确认后再发布。");
                return;
            }
            if (!PublicationConfirmed) { SetStatus("请先核对发布草案并勾选确认。", error: true); return; }
            SetStatus("正在发布任务……");
            var publication = await _local.PublishReviewedAsync(preview, intakeRunId, operationId, _cancellation.Token);
            if (!IsCurrentPublication(operationId, intakeRunId)) return;
            await CompletePublicationAsync(publication);
        }
        catch (Exception error) when (error is ArgumentException or FormatException or MilanorApiException or HttpRequestException or OperationCanceledException or IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        { if (IsCurrentPublication(operationId, intakeRunId)) HandleAssistantError(error); }
        finally
        {
            _isPublishing = false;
            if (!_disposed) OnPropertyChanged(nameof(CanChangeConversation));
        }
    }
}
