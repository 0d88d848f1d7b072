/*
 * Builds, in code rather than markup, the templates and item factories that AssistantView uses for
 * its lists. The sidebar task template creates a fresh control tree for each TaskCardViewModel
 * item. Its bindings resolve by property name against that item, which becomes the DataContext.
 * The items panel stacks entries 12 pixels apart, and each remaining factory returns a new card
 * view on every call.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using BraneRen.Milanor.Client.Avalonia.Converters;
using BraneRen.Milanor.Client.Avalonia.ViewModels;

namespace BraneRen.Milanor.Client.Avalonia.Views;

public partial class AssistantView : UserControl
{
    private static IValueConverter CreatePolicyLabelConverter() => new PolicyLabelConverter();

    /// <summary>
    /// Both lambda arguments, the item and the name scope, are ignored; the item reaches the card
    /// as its DataContext, so every Binding path below is read from TaskCardViewModel.
    /// </summary>
    private static IDataTemplate CreateSidebarTaskTemplate() =>
        new FuncDataTemplate<TaskCardViewModel>((_, _) => BuildTaskCard());

    private static Control BuildTaskCard()
    {
        var title = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var subtitle = new TextBlock();
        subtitle.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        subtitle.Classes.Add("caption");
        // Binding to the resource observable rather than reading the brush once lets the
        // foreground follow any later change to the MutedBrush resource.
        subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable("MutedBrush"));

        // The path's coordinates span 0 to 7 horizontally and 0 to 11 vertically, matching the
        // icon's Width and Height, so the shape fills the icon without scaling.
        var chevron = new PathIcon
        {
            Width = 7,
            Height = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Data = Geometry.Parse("M 0,1 L 1,0 L 7,5.5 L 1,11 L 0,10 L 5,5.5 Z")
        };
        // Column 1 is the Auto column of the "*,Auto" grid, so the chevron keeps its own width
        // while the text stack in column 0 takes the rest and the title trims with an ellipsis.
        Grid.SetColumn(chevron, 1);

        var openButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 10,
                Children =
                {
                    new StackPanel
                    {
                        Spacing = 4,
                        Children = { title, subtitle }
                    },
                    chevron
                }
            }
        };
        openButton.Classes.Add("link");
        openButton.Classes.Add("sidebar-task");
        openButton.Bind(Button.CommandProperty, new Binding("OpenDetailCommand"));
        // Screen readers get the title inserted into a fixed prefix through StringFormat, while
        // the tooltip shows the bare title.
        openButton.Bind(AutomationProperties.NameProperty, new Binding("Title") { StringFormat = "查看任务详情 {0}" });
        openButton.Bind(ToolTip.TipProperty, new Binding("Title"));

        var summary = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(10, 0, 10, 0)
        };
        summary.Bind(TextBlock.TextProperty, new Binding("MatchNote"));
        // Hidden when HasMatchNote is false, so a card without a note shows only the open button
        // and, when offered, the claim action.
        summary.Bind(Visual.IsVisibleProperty, new Binding("HasMatchNote"));
        summary.Classes.Add("caption");

        var actionButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(2, 0, 2, 0)
        };
        actionButton.Classes.Add("link");
        actionButton.Classes.Add("sidebar-action");
        actionButton.Bind(ContentControl.ContentProperty, new Binding("ClaimText"));
        actionButton.Bind(Visual.IsVisibleProperty, new Binding("HasClaimAction"));
        actionButton.Bind(Button.CommandProperty, new Binding("ClaimCommand"));

        return new StackPanel
        {
            Spacing = 5,
            Children = { openButton, summary, actionButton }
        };
    }

    private static ITemplate<Panel?> CreateItemsPanel() => new FuncTemplate<Panel?>(() =>
    {
        var panel = new StackPanel();
        // Set at Template priority instead of as a local value, so a Spacing assigned locally
        // later still overrides the 12 pixels.
        panel.SetValue(StackPanel.SpacingProperty, 12d, BindingPriority.Template);
        return panel;
    });

    /// <summary>
    /// Each call creates a new view, so no view instance is shared between list items.
    /// </summary>
    private static Control CreateChatMessageItem() => new ChatMessageView();

    private static Control CreateFollowUpMessageItem() => new FollowUpCardView();

    private static Control CreateSupplierMatchesItem() => new SupplierMatchesCardView();

    private static Control CreateSupplierDetailItem() => new SupplierDetailCardView();

    private static Control CreateSupplierWorkItem() => new SupplierWorkCardView();

    private static Control CreateTaskPickerItem() => new AssistantTaskPickerView();

    private static Control CreateTaskActionItem() => new AssistantTaskActionCardView();
}
