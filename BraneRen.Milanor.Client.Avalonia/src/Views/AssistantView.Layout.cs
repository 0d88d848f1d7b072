/*
 * Builds the assistant view's entire visual tree in code: it registers a converter and a sidebar
 * task template as resources, adds hover and press styles for the sidebar link buttons, and then
 * assembles a two-column grid holding the conversation panel and the task sidebar. Every
 * data-driven control gets its value from a Binding created by Bound from a property path string.
 * These bindings resolve against the inherited DataContext, so nothing here reads view-model
 * values directly. Brushes and templates come from FindStaticResource, which searches this
 * control's resource scope first and the application second. The message scroller is registered in
 * a NameScope that is attached and completed only after the whole tree exists.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using BraneRen.Milanor.Agent;
using BraneRen.Milanor.Client.Avalonia.Controls;
using BraneRen.Milanor.Client.Avalonia.ViewModels;

namespace BraneRen.Milanor.Client.Avalonia.Views;

public partial class AssistantView : UserControl
{
    /// <summary>
    /// Keeps the conventional entry-point name while all construction happens in BuildLayout.
    /// </summary>
    private void InitializeComponent()
    {
        BuildLayout();
    }

    /// <summary>
    /// Order matters here: resources are added first because BuildTaskSidebar looks up
    /// "SidebarTaskTemplate" by key, and styles come before the tree. Style setter values are
    /// fetched through FindStaticResource once, at this point, for the current theme variant, so a
    /// later theme change does not update them.
    /// </summary>
    private void BuildLayout()
    {
        // Created up front and handed to the builders that register named elements, so every
        // registration lands in one scope before it is completed.
        var nameScope = new NameScope();

        // Added under this key so that templates which look up "PolicyLabel" can find the
        // converter among this control's resources.
        Resources.Add("PolicyLabel", CreatePolicyLabelConverter());
        // Must be in Resources before BuildTaskSidebar runs, because both task lists fetch it with
        // FindStaticResource and cast it with as IDataTemplate. A missing entry would leave those
        // lists without this template.
        Resources.Add("SidebarTaskTemplate", CreateSidebarTaskTemplate());

        // Matches only Buttons that carry both the link and sidebar-task classes, so plain link
        // buttons elsewhere keep their own look.
        Styles.Add(new Style(x => x.OfType<Button>().Class("link").Class("sidebar-task"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, FindStaticResource("PaperBrush")),
                new Setter(TemplatedControl.ForegroundProperty, FindStaticResource("InkBrush")),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 8, 10, 8)),
            },
        });

        // Sidebar action buttons get tighter padding than task rows (8/5 against 10/8), because
        // they sit inline in headers and action rows.
        Styles.Add(new Style(x => x.OfType<Button>().Class("link").Class("sidebar-action"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 5, 8, 5)),
            },
        });

        // The hover background is set on the Border named PART_Root inside the button's template
        // rather than on the Button itself. It therefore takes effect only when the button's
        // template contains a Border with that name. Selectors.Or gives both button kinds the same
        // setter.
        Styles.Add(new Style(x => Selectors.Or(
            x.OfType<Button>().Class("link").Class("sidebar-task").Class(":pointerover").Template().OfType<Border>().Name("PART_Root"),
            x.OfType<Button>().Class("link").Class("sidebar-action").Class(":pointerover").Template().OfType<Border>().Name("PART_Root")))
        {
            // The brush is resolved once at style creation, like the other setters in this method.
            Setters =
            {
                new Setter(Border.BackgroundProperty, FindStaticResource("BrandSoftBrush")),
            },
        });

        // Declared after the pointerover style. A pressed button is usually also hovered, and in
        // that case this later style of equal specificity wins, so the pressed brush shows instead
        // of the hover brush.
        Styles.Add(new Style(x => Selectors.Or(
            x.OfType<Button>().Class("link").Class("sidebar-task").Class(":pressed").Template().OfType<Border>().Name("PART_Root"),
            x.OfType<Button>().Class("link").Class("sidebar-action").Class(":pressed").Template().OfType<Border>().Name("PART_Root")))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, FindStaticResource("BrandPillBrush")),
            },
        });

        // The star column holds the conversation and the Auto column holds the sidebar. When the
        // sidebar is hidden through IsTaskSidebarOpen, the Auto column shrinks to zero and the
        // conversation fills the full width.
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(28, 20, 28, 24),
        };
        // Each builder sets its own Grid column, so the order in which children are added does not
        // decide their placement.
        root.Children.Add(BuildConversationPanel(nameScope));
        root.Children.Add(BuildTaskSidebar());
        Content = root;

        // The scope is attached to this control before Complete. This lets lookups by name from
        // this control, such as "MessagesScroll", resolve through it.
        NameScope.SetNameScope(this, nameScope);
        // Marks registration as finished, after which the scope accepts no further names. Any
        // builder that registers a name must therefore run before this line.
        nameScope.Complete();
    }

    /// <summary>
    /// Stacks five rows: header (Auto), messages (star, takes the leftover height), task
    /// suggestion, composer and status (all Auto). Each child builder assigns its own row index, 0
    /// through 4, to match this order.
    /// </summary>
    private Border BuildConversationPanel(NameScope nameScope)
    {
        var panel = new Border { Classes = { "panel" } };
        Grid.SetColumn(panel, 0);

        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto,Auto") };
        layout.Children.Add(BuildHeader());
        layout.Children.Add(BuildMessages(nameScope));
        layout.Children.Add(BuildTaskSuggestion());
        layout.Children.Add(BuildComposer());
        layout.Children.Add(BuildStatus());

        panel.Child = layout;
        return panel;
    }

    /// <summary>
    /// Row 0 holds the title, a caption bound to the task context, the sidebar toggle, session
    /// actions, and two optional prompts: one to restore a saved draft and one to confirm the
    /// topic.
    /// </summary>
    private Border BuildHeader()
    {
        var header = new Border { Classes = { "panelHead" }, Padding = new Thickness(22, 16, 22, 14) };
        Grid.SetRow(header, 0);

        var content = new StackPanel { Spacing = 8 };

        // The titles take the free width and the toggle keeps its natural width at the right.
        var titleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 10 };
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 4 };
        titles.Children.Add(new TextBlock { Classes = { "h2" }, Text = "智能助手" });
        titles.Children.Add(Bound(
            new TextBlock { Classes = { "caption" }, TextWrapping = TextWrapping.Wrap },
            TextBlock.TextProperty,
            "TaskContextText"));
        titleRow.Children.Add(titles);

        // The toggle's label and command both come from the view model, so the text can change
        // with the sidebar state.
        var sidebarToggle = new Button { Classes = { "secondary" }, VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(sidebarToggle, 1);
        Bound(sidebarToggle, ContentControl.ContentProperty, "TaskSidebarToggleText");
        Bound(sidebarToggle, Button.CommandProperty, "ToggleTaskSidebarCommand");
        titleRow.Children.Add(sidebarToggle);
        content.Children.Add(titleRow);

        // Binding IsEnabled on the panel disables both child buttons together while the
        // conversation cannot change, without binding each button separately.
        var sessionActions = Bound(
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 },
            InputElement.IsEnabledProperty,
            "CanChangeConversation");
        sessionActions.Children.Add(Bound(
            new Button { Classes = { "link", "sidebar-action" }, Content = "新会话" },
            Button.CommandProperty,
            "NewConversationCommand"));
        sessionActions.Children.Add(Bound(
            new Button { Classes = { "link", "sidebar-action" }, Content = "清除草稿" },
            Button.CommandProperty,
            "ClearDraftCommand"));
        content.Children.Add(sessionActions);

        // The whole saved-draft block, with its summary and both buttons, is shown only while
        // HasRestorableDraft is true.
        var savedDraft = Bound(new StackPanel { Spacing = 6 }, Visual.IsVisibleProperty, "HasRestorableDraft");
        savedDraft.Children.Add(Bound(
            new TextBlock { TextWrapping = TextWrapping.Wrap },
            TextBlock.TextProperty,
            "RestorableDraftSummary"));
        var savedDraftActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        savedDraftActions.Children.Add(Bound(new Button { Content = "恢复草稿" }, Button.CommandProperty, "RestoreDraftCommand"));
        savedDraftActions.Children.Add(Bound(new Button { Content = "丢弃保存的草稿" }, Button.CommandProperty, "DiscardSavedDraftCommand"));
        savedDraft.Children.Add(savedDraftActions);
        content.Children.Add(savedDraft);

        // The topic confirmation block follows the same pattern, with visibility driven by
        // HasTopicConfirmation.
        var continuation = Bound(new StackPanel { Spacing = 8 }, Visual.IsVisibleProperty, "HasTopicConfirmation");
        continuation.Children.Add(Bound(
            new TextBlock { TextWrapping = TextWrapping.Wrap },
            TextBlock.TextProperty,
            "TopicQuestion"));
        var continuationActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        continuationActions.Children.Add(Bound(new Button { Content = "继续当前任务" }, Button.CommandProperty, "ContinueTopicCommand"));
        continuationActions.Children.Add(Bound(new Button { Content = "另起任务" }, Button.CommandProperty, "NewTopicCommand"));
        continuation.Children.Add(continuationActions);
        content.Children.Add(continuation);

        header.Child = content;
        return header;
    }

    /// <summary>
    /// Row 1 is the scrolling transcript. Its ItemsControl picks a visual for each message
    /// according to the message's view-model type.
    /// </summary>
    private ScrollViewer BuildMessages(NameScope nameScope)
    {
        var messagesScroll = new ScrollViewer
        {
            Name = "MessagesScroll",
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = FindStaticResource("MessagesGradient") as IBrush,
        };
        Grid.SetRow(messagesScroll, 1);
        // Registered under the same string as its Name so that it can be located through the
        // view's name scope.
        nameScope.Register("MessagesScroll", messagesScroll);

        var messages = new ItemsControl
        {
            Margin = new Thickness(24, 22, 24, 22),
            ItemsPanel = CreateItemsPanel(),
        };
        Bound(messages, ItemsControl.ItemsSourceProperty, "Messages");
        // Each FuncDataTemplate matches items of its type, including subclasses, and the first
        // match in list order is used. The factories ignore the item and scope arguments and
        // return a fresh control whose bindings then resolve against the item as its DataContext.
        messages.DataTemplates.Add(new FuncDataTemplate<ChatMessageViewModel>((_, _) => CreateChatMessageItem()));
        messages.DataTemplates.Add(new FuncDataTemplate<FollowUpMessageViewModel>((_, _) => CreateFollowUpMessageItem()));
        messages.DataTemplates.Add(new FuncDataTemplate<SupplierMatchesMessageViewModel>((_, _) => CreateSupplierMatchesItem()));
        messages.DataTemplates.Add(new FuncDataTemplate<SupplierDetailMessageViewModel>((_, _) => CreateSupplierDetailItem()));
        messages.DataTemplates.Add(new FuncDataTemplate<SupplierWorkMessageViewModel>((_, _) => CreateSupplierWorkItem()));
        messages.DataTemplates.Add(new FuncDataTemplate<AssistantTaskPickerMessageViewModel>((_, _) => CreateTaskPickerItem()));
        messages.DataTemplates.Add(new FuncDataTemplate<AssistantTaskActionMessageViewModel>((_, _) => CreateTaskActionItem()));

        messagesScroll.Content = messages;
        return messagesScroll;
    }

    /// <summary>
    /// Row 2 holds the editable task-publishing form. It is shown only while HasSuggestion is true,
    /// and MaxHeight 360 makes a long form scroll instead of squeezing the transcript.
    /// </summary>
    private ScrollViewer BuildTaskSuggestion()
    {
        var scroll = new ScrollViewer
        {
            MaxHeight = 360,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(24, 0, 24, 18),
        };
        Grid.SetRow(scroll, 2);
        Bound(scroll, Visual.IsVisibleProperty, "HasSuggestion");

        // Disabling the card disables every field and button inside it, including Publish, while
        // the conversation cannot change.
        var card = Bound(new Border { Classes = { "suggestion" } }, InputElement.IsEnabledProperty, "CanChangeConversation");
        var form = new StackPanel { Spacing = 10 };

        form.Children.Add(new TextBlock { Classes = { "h3" }, Text = "发现可发布的协作任务" });
        form.Children.Add(Bound(
            new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                LineHeight = 21,
                Foreground = FindStaticResource("WarmNoteInkBrush") as IBrush,
            },
            TextBlock.TextProperty,
            "SuggestionExplanation"));

        var titleField = new StackPanel { Spacing = 6 };
        titleField.Children.Add(new TextBlock { Classes = { "label" }, Text = "任务标题" });
        titleField.Children.Add(Bound(new TextBox(), TextBox.TextProperty, "SuggestedTitle"));
        form.Children.Add(titleField);

        var descriptionField = new StackPanel { Spacing = 6 };
        descriptionField.Children.Add(new TextBlock { Classes = { "label" }, Text = "任务说明" });
        descriptionField.Children.Add(Bound(
            new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 90 },
            TextBox.TextProperty,
            "SuggestedDescription"));
        form.Children.Add(descriptionField);

        var rewardField = new StackPanel { Spacing = 6 };
        rewardField.Children.Add(new TextBlock { Classes = { "label" }, Text = "奖励金（可选，仅走业务流程）" });
        // The amount box takes the remaining width and the currency picker has a fixed 96-pixel
        // column.
        var rewardRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,96"), ColumnSpacing = 8 };
        rewardRow.Children.Add(Bound(new TextBox { PlaceholderText = "例如 50" }, TextBox.TextProperty, "SuggestedReward"));
        var currency = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetColumn(currency, 1);
        Bound(currency, ItemsControl.ItemsSourceProperty, "RewardCurrencies");
        // The currency list and the current choice come from separate view-model properties, so
        // the view model owns both.
        Bound(currency, SelectingItemsControl.SelectedItemProperty, "SelectedCurrency");
        rewardRow.Children.Add(currency);
        rewardField.Children.Add(rewardRow);
        form.Children.Add(rewardField);

        form.Children.Add(new TextBlock { Classes = { "label" }, Text = "接取方式与名额" });
        var acceptRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,100"), ColumnSpacing = 8 };
        // The same policy item template is reused for the claim-mode and reward-mode pickers.
        var acceptMode = new ComboBox { ItemTemplate = CreatePolicyItemTemplate() };
        Bound(acceptMode, ItemsControl.ItemsSourceProperty, "ClaimModes");
        Bound(acceptMode, SelectingItemsControl.SelectedItemProperty, "ClaimMode");
        acceptRow.Children.Add(acceptMode);
        // The slot count is limited to 1 through 10000 by the control itself, so the bound
        // SlotCapacity never receives 0 from this input.
        var slots = new NumericUpDown { Minimum = 1, Maximum = 10000 };
        Grid.SetColumn(slots, 1);
        Bound(slots, NumericUpDown.ValueProperty, "SlotCapacity");
        acceptRow.Children.Add(slots);
        form.Children.Add(acceptRow);

        form.Children.Add(Bound(
            new CheckBox { Content = "接取需要需求方批准" },
            ToggleButton.IsCheckedProperty,
            "RequiresRequesterApproval"));

        form.Children.Add(new TextBlock { Classes = { "label" }, Text = "接取时段（可选）与履约超时" });
        // Two equal columns: opening date and time on the left, closing date and time on the
        // right. Each date and time goes to its own view-model property.
        var windowRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 8 };
        var openField = new StackPanel { Spacing = 5 };
        openField.Children.Add(new TextBlock { Text = "开放日期与时间" });
        openField.Children.Add(Bound(new CalendarDatePicker(), CalendarDatePicker.SelectedDateProperty, "ClaimOpensDate"));
        openField.Children.Add(Bound(new TimePicker(), TimePicker.SelectedTimeProperty, "ClaimOpensTime"));
        windowRow.Children.Add(openField);
        var deadlineField = new StackPanel { Spacing = 5 };
        Grid.SetColumn(deadlineField, 1);
        deadlineField.Children.Add(new TextBlock { Text = "截止日期与时间" });
        deadlineField.Children.Add(Bound(new CalendarDatePicker(), CalendarDatePicker.SelectedDateProperty, "ClaimClosesDate"));
        deadlineField.Children.Add(Bound(new TimePicker(), TimePicker.SelectedTimeProperty, "ClaimClosesTime"));
        windowRow.Children.Add(deadlineField);
        form.Children.Add(windowRow);

        var timeoutRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,120"), ColumnSpacing = 8 };
        timeoutRow.Children.Add(new TextBlock
        {
            Text = "接取后履约超时（分钟；0 为不设）",
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The upper limit of 525600 minutes equals 365 × 24 × 60, one year. The lower limit of 0
        // matches the label's "0 means none".
        var timeout = new NumericUpDown { Minimum = 0, Maximum = 525600 };
        Grid.SetColumn(timeout, 1);
        Bound(timeout, NumericUpDown.ValueProperty, "ClaimTimeoutMinutes");
        timeoutRow.Children.Add(timeout);
        form.Children.Add(timeoutRow);

        form.Children.Add(new TextBlock { Classes = { "label" }, Text = "奖励方式" });
        var rewardMode = new ComboBox { ItemTemplate = CreatePolicyItemTemplate() };
        Bound(rewardMode, ItemsControl.ItemsSourceProperty, "RewardModes");
        Bound(rewardMode, SelectingItemsControl.SelectedItemProperty, "RewardMode");
        form.Children.Add(rewardMode);

        form.Children.Add(Bound(new TextBox { PlaceholderText = "总预算上限，可留空" }, TextBox.TextProperty, "BudgetCap"));

        // The stage editor shows only while IsStagedReward is true, and the tier editor below
        // shows only while IsPerUnitReward is true. Which one appears follows the view model's
        // reward mode.
        var stages = Bound(new StackPanel { Spacing = 8 }, Visual.IsVisibleProperty, "IsStagedReward");
        stages.Children.Add(Bound(
            new Button { Content = "添加奖励阶段", HorizontalAlignment = HorizontalAlignment.Left },
            Button.CommandProperty,
            "AddRewardStageCommand"));
        // Stage rows come from RewardStages, and each row is drawn with the payment stage
        // template.
        var stageList = new ItemsControl
        {
            ItemTemplate = CreatePaymentStageTemplate(),
        };
        Bound(stageList, ItemsControl.ItemsSourceProperty, "RewardStages");
        stages.Children.Add(stageList);
        form.Children.Add(stages);

        var tiers = Bound(new StackPanel { Spacing = 8 }, Visual.IsVisibleProperty, "IsPerUnitReward");
        tiers.Children.Add(Bound(
            new Button { Content = "添加计价区间", HorizontalAlignment = HorizontalAlignment.Left },
            Button.CommandProperty,
            "AddRewardTierCommand"));
        var tierList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<RewardTierEditorViewModel>((_, _) => (Control)TemplateBuilders.BuildRewardTierCard(null!)),
        };
        Bound(tierList, ItemsControl.ItemsSourceProperty, "RewardTiers");
        tiers.Children.Add(tierList);
        form.Children.Add(tiers);

        // The server-checked draft and the confirmation checkbox appear only after a preview
        // exists, driven by HasPublicationPreview.
        var preview = Bound(new StackPanel { Spacing = 8 }, Visual.IsVisibleProperty, "HasPublicationPreview");
        preview.Children.Add(new TextBlock { Classes = { "label" }, Text = "服务端核对后的发布草案" });
        preview.Children.Add(Bound(
            new TextBlock { TextWrapping = TextWrapping.Wrap },
            TextBlock.TextProperty,
            "PublicationReview"));
        preview.Children.Add(Bound(
            new CheckBox { Content = "已核对上述草案、名额和奖励，确认发布" },
            ToggleButton.IsCheckedProperty,
            "PublicationConfirmed"));
        form.Children.Add(preview);

        var publishRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // The button text is bound, so one button can show different labels depending on the view
        // model's state.
        var publish = new Button { Classes = { "warm" } };
        Bound(publish, ContentControl.ContentProperty, "PublishButtonText");
        Bound(publish, Button.CommandProperty, "PublishCommand");
        publishRow.Children.Add(publish);
        // The route note appears beside the publish button as a pill.
        publishRow.Children.Add(Bound(
            new Pill { VerticalAlignment = VerticalAlignment.Center },
            ContentControl.ContentProperty,
            "RouteNoteText"));
        form.Children.Add(publishRow);

        card.Child = form;
        scroll.Content = card;
        return scroll;
    }

    /// <summary>
    /// Row 3 is the input area. A top border line separates it from the content above.
    /// </summary>
    private Border BuildComposer()
    {
        var composer = new Border
        {
            BorderBrush = FindStaticResource("LineBrush") as IBrush,
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        Grid.SetRow(composer, 3);

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 10,
            Margin = new Thickness(22, 14, 22, 14),
        };
        // The input grows with wrapped text from 70 up to 150 pixels and then scrolls.
        // AcceptsReturn lets Enter insert a new line.
        row.Children.Add(Bound(
            new TextBox
            {
                PlaceholderText = "描述你需要完成的事情……",
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 70,
                MaxHeight = 150,
                VerticalContentAlignment = VerticalAlignment.Top,
            },
            TextBox.TextProperty,
            "InputText"));

        // Bottom alignment keeps the send button level with the lower edge as the text box grows.
        var send = new Button { VerticalAlignment = VerticalAlignment.Bottom };
        Grid.SetColumn(send, 1);
        Bound(send, ContentControl.ContentProperty, "SendButtonText");
        Bound(send, Button.CommandProperty, "SendCommand");
        row.Children.Add(send);

        composer.Child = row;
        return composer;
    }

    /// <summary>
    /// Row 4 shows the status message.
    /// </summary>
    private TextBlock BuildStatus()
    {
        var status = new TextBlock
        {
            Classes = { "status" },
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(22, 0, 22, 14),
        };
        Grid.SetRow(status, 4);
        // The error and success classes are switched on and off by boolean bindings so that styles
        // can color the text. The null anchor makes the binding resolve against this element.
        status.BindClass("error", new Binding("StatusIsError"), null);
        status.BindClass("success", new Binding("StatusIsSuccess"), null);
        Bound(status, TextBlock.TextProperty, "StatusText");
        // A second binding on StatusText drives visibility. A null or empty status hides the text,
        // and because the row is Auto, the row then collapses.
        status.Bind(Visual.IsVisibleProperty, new Binding("StatusText") { Converter = StringConverters.IsNotNullOrEmpty });
        // With the polite setting, assistive technology announces status changes without
        // interrupting current speech.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        return status;
    }

    /// <summary>
    /// Builds the 330-pixel sidebar in six rows: a "my tasks" header, the my-tasks list, an
    /// "available tasks" header, the search row, the available-tasks list (star, which fills the
    /// remaining height) and a next-page button.
    /// </summary>
    private Border BuildTaskSidebar()
    {
        var sidebar = new Border
        {
            Width = 330,
            Margin = new Thickness(16, 0, 0, 0),
            Background = FindStaticResource("CardBrush") as IBrush,
            BorderBrush = FindStaticResource("LineBrush") as IBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            ClipToBounds = true,
        };
        Grid.SetColumn(sidebar, 1);
        // When IsTaskSidebarOpen is false the sidebar is hidden, and the Auto root column
        // collapses with it.
        Bound(sidebar, Visual.IsVisibleProperty, "IsTaskSidebarOpen");

        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*,Auto") };

        var myTasksHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(16, 13, 16, 8),
        };
        myTasksHeader.Children.Add(new TextBlock { Classes = { "h3" }, Text = "我的任务", VerticalAlignment = VerticalAlignment.Center });
        var refreshMyTasks = new Button { Classes = { "link", "sidebar-action" }, Content = "刷新" };
        Grid.SetColumn(refreshMyTasks, 1);
        AutomationProperties.SetName(refreshMyTasks, "刷新我的任务");
        Bound(refreshMyTasks, Button.CommandProperty, "RefreshMineCommand");
        myTasksHeader.Children.Add(refreshMyTasks);
        layout.Children.Add(myTasksHeader);

        // The my-tasks area is capped at 230 pixels so the available list below keeps most of the
        // height.
        var myTasksArea = new Grid { MaxHeight = 230, Margin = new Thickness(8, 0, 8, 12) };
        Grid.SetRow(myTasksArea, 1);
        var myTasksScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // The list and its empty-state text share one grid cell. One binding uses HasMyTasks and
        // the other uses the negated path "!HasMyTasks", so only one of them is visible at a time.
        Bound(myTasksScroll, Visual.IsVisibleProperty, "HasMyTasks");
        var myTasks = new ItemsControl
        {
            ItemTemplate = FindStaticResource("SidebarTaskTemplate") as IDataTemplate,
            Margin = new Thickness(8, 0, 8, 0),
            ItemsPanel = CreateItemsPanel(),
        };
        Bound(myTasks, ItemsControl.ItemsSourceProperty, "MyTasks");
        myTasksScroll.Content = myTasks;
        myTasksArea.Children.Add(myTasksScroll);
        var myTasksEmpty = new TextBlock
        {
            Classes = { "caption" },
            Margin = new Thickness(8, 5, 8, 8),
            TextWrapping = TextWrapping.Wrap,
        };
        Bound(myTasksEmpty, TextBlock.TextProperty, "MyTasksEmptyText");
        Bound(myTasksEmpty, Visual.IsVisibleProperty, "!HasMyTasks");
        myTasksArea.Children.Add(myTasksEmpty);
        layout.Children.Add(myTasksArea);

        var availableHeaderBorder = new Border
        {
            BorderBrush = FindStaticResource("LineBrush") as IBrush,
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        Grid.SetRow(availableHeaderBorder, 2);
        var availableHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(16, 12, 16, 8),
        };
        availableHeader.Children.Add(new TextBlock { Classes = { "h3" }, Text = "可接取任务", VerticalAlignment = VerticalAlignment.Center });
        // Both refresh buttons read "刷新", so each gets its own automation name to keep them
        // distinguishable for assistive technology.
        var refreshAvailable = new Button { Classes = { "link", "sidebar-action" }, Content = "刷新" };
        Grid.SetColumn(refreshAvailable, 1);
        AutomationProperties.SetName(refreshAvailable, "刷新可接取任务");
        Bound(refreshAvailable, Button.CommandProperty, "RefreshAvailableCommand");
        availableHeader.Children.Add(refreshAvailable);
        availableHeaderBorder.Child = availableHeader;
        layout.Children.Add(availableHeaderBorder);

        var searchRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
            Margin = new Thickness(16, 0, 16, 12),
        };
        Grid.SetRow(searchRow, 3);
        // The query text is bound to SearchQuery, and the Find button runs SearchCommand with
        // whatever the view model holds.
        var searchBox = new TextBox { PlaceholderText = "描述你想接的任务" };
        Bound(searchBox, TextBox.TextProperty, "SearchQuery");
        AutomationProperties.SetName(searchBox, "任务查找描述");
        searchRow.Children.Add(searchBox);
        var search = new Button
        {
            Classes = { "secondary" },
            Content = "查找",
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        Grid.SetColumn(search, 1);
        AutomationProperties.SetName(search, "按描述查找可接取任务");
        Bound(search, Button.CommandProperty, "SearchCommand");
        searchRow.Children.Add(search);
        layout.Children.Add(searchRow);

        var availableArea = new Grid { Margin = new Thickness(8, 0, 8, 12) };
        Grid.SetRow(availableArea, 4);
        var availableScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // Uses the same paired-visibility pattern as the my-tasks area, with HasAvailableTasks and
        // "!HasAvailableTasks".
        Bound(availableScroll, Visual.IsVisibleProperty, "HasAvailableTasks");
        var availableTasks = new ItemsControl
        {
            ItemTemplate = FindStaticResource("SidebarTaskTemplate") as IDataTemplate,
            Margin = new Thickness(8, 0, 8, 0),
            ItemsPanel = CreateItemsPanel(),
        };
        Bound(availableTasks, ItemsControl.ItemsSourceProperty, "AvailableTasks");
        availableScroll.Content = availableTasks;
        availableArea.Children.Add(availableScroll);
        var availableEmpty = new TextBlock
        {
            Classes = { "caption" },
            Margin = new Thickness(8, 5, 8, 8),
            TextWrapping = TextWrapping.Wrap,
        };
        Bound(availableEmpty, TextBlock.TextProperty, "AvailableTasksEmptyText");
        Bound(availableEmpty, Visual.IsVisibleProperty, "!HasAvailableTasks");
        availableArea.Children.Add(availableEmpty);
        layout.Children.Add(availableArea);

        var nextPage = new Button
        {
            Classes = { "link", "sidebar-action" },
            Content = "下一页",
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(16, 0, 16, 12),
        };
        Grid.SetRow(nextPage, 5);
        // The next-page button shows only while HasMoreAvailable is true.
        Bound(nextPage, Visual.IsVisibleProperty, "HasMoreAvailable");
        Bound(nextPage, Button.CommandProperty, "MoreAvailableCommand");
        layout.Children.Add(nextPage);

        sidebar.Child = layout;
        return sidebar;
    }

    /// <summary>
    /// Looks up a resource for the current theme variant, first from this control and then from the
    /// application. It returns null when neither has the key, and callers that cast with as then
    /// receive null as well.
    /// </summary>
    private object? FindStaticResource(string key)
    {
        if (this.TryFindResource(key, ActualThemeVariant, out var value))
        {
            return value;
        }

        // The global:: prefix is needed because this file sits inside the
        // BraneRen.Milanor.Client.Avalonia namespace, so a bare Avalonia.Application would
        // resolve against that namespace instead of the Avalonia library.
        var application = global::Avalonia.Application.Current;
        // The application fallback is skipped when no Application exists, and the application's
        // own theme variant is used for that lookup.
        return application is not null && application.TryFindResource(key, application.ActualThemeVariant, out value)
            ? value
            : null;
    }

    /// <summary>
    /// Binds by path name against the target's DataContext and returns the target, so the call can
    /// be nested inline inside Children.Add. Because the path is a string, a misspelled name is not
    /// caught at compile time.
    /// </summary>
    private static T Bound<T>(T target, AvaloniaProperty property, string path)
        where T : AvaloniaObject
    {
        target.Bind(property, new Binding(path));
        return target;
    }
}
