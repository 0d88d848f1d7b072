/*
 * Builds code-only Avalonia templates for the task detail view. These are a card per delivery
 * record with an icon, goal and target text and an open button, a trimmed text line for change
 * authorizations, a wrapped text card for any item, and two stacked item panels. Each factory
 * returns a template whose lambda builds fresh controls every time an item is realized, and
 * bindings resolve against that item's data context. The delivery card's button sends clicks to
 * OpenDeliveryRecord.
 */
namespace BraneRen.Milanor.Client.Avalonia.Views;

using global::Avalonia;
using global::Avalonia.Automation;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Shapes;
using global::Avalonia.Controls.Templates;
using global::Avalonia.Data;
using global::Avalonia.Layout;
using global::Avalonia.Media;
using BraneRen.Milanor.Contracts;

public partial class TaskDetailView : UserControl
{
    /// <summary>
    /// This method is an instance method because the icon stroke looks up BrandBrush through this
    /// view's resource scope. If the lookup finds nothing, or finds something that is not a brush,
    /// the cast yields null and the icon draws no stroke.
    /// </summary>
    private IDataTemplate CreateDeliveryRecordTemplate()
    {
        return new FuncDataTemplate<TaskRecord>((_, _) =>
        {
            var card = new Border();
            card.Classes.Add("softCard");
            card.Padding = new Thickness(12d, 8d, 12d, 8d);

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 10d
            };
            card.Child = grid;

            var icon = new Path
            {
                Width = 16d,
                Height = 16d,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                Stroke = this.FindResource("BrandBrush") as IBrush,
                StrokeThickness = 1.35d,
                Data = Geometry.Parse("M3,1 H11 L15,5 V17 H3 Z M11,1 V5 H15 M6,8 H12 M6,11 H12 M6,14 H10")
            };
            grid.Children.Add(icon);

            var texts = new StackPanel { Spacing = 2d };
            // Column 1 is the star column, so the text stack takes the remaining width and the
            // target line wraps inside it, while the icon and the button keep their natural size.
            Grid.SetColumn(texts, 1);
            grid.Children.Add(texts);

            var goal = new TextBlock { FontWeight = FontWeight.SemiBold };
            goal.Bind(TextBlock.TextProperty, new Binding(nameof(TaskRecord.Goal)));
            texts.Children.Add(goal);

            var target = new TextBlock { TextWrapping = TextWrapping.Wrap };
            target.Bind(TextBlock.TextProperty, new Binding(nameof(TaskRecord.Target)));
            target.Classes.Add("caption");
            texts.Children.Add(target);

            var openButton = new Button();
            Grid.SetColumn(openButton, 2);
            openButton.Classes.Add("taskAction");
            openButton.Classes.Add("secondary");
            openButton.Content = "查看交付";
            openButton.VerticalAlignment = VerticalAlignment.Center;
            // The accessible name joins the fixed label with the goal, so a goal "Report" gives a
            // name ending in "· Report" and screen readers can tell apart the buttons of different
            // cards.
            openButton.Bind(AutomationProperties.NameProperty, new Binding(nameof(TaskRecord.Goal)) { StringFormat = "查看交付 · {0}" });
            openButton.Click += OpenDeliveryRecord;
            // The empty binding path passes the whole TaskRecord data context as the parameter.
            openButton.Bind(Button.CommandParameterProperty, new Binding());
            grid.Children.Add(openButton);

            return card;
        });
    }

    private static IDataTemplate CreateChangeAuthorizationTemplate()
    {
        return new FuncDataTemplate<ChangeAuthorization>((_, _) =>
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding(nameof(ChangeAuthorization.Target)));
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            // The tooltip repeats the full target, so text cut off by the ellipsis can still be
            // read.
            text.Bind(ToolTip.TipProperty, new Binding(nameof(ChangeAuthorization.Target)));
            return text;
        });
    }

    private static ITemplate<Panel?> CreateCompactItemsPanel()
    {
        return new FuncTemplate<Panel?>(() =>
        {
            var panel = new StackPanel();
            // Spacing is set at Template priority, so a local value set on the panel still
            // overrides it.
            panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
            return panel;
        });
    }

    private static IDataTemplate CreateTextCardTemplate()
    {
        // Typed as object, so the template matches any item.
        return new FuncDataTemplate<object>((_, _) =>
        {
            var card = new Border();
            card.Classes.Add("card");
            card.Padding = new Thickness(12d, 12d, 12d, 12d);

            var text = new TextBlock();
            card.Child = text;
            // The empty path binds the item itself, shown through its string conversion.
            text.Bind(TextBlock.TextProperty, new Binding());
            text.TextWrapping = TextWrapping.Wrap;
            text.FontSize = 13d;

            return card;
        });
    }

    private static ITemplate<Panel?> CreateSpaciousItemsPanel()
    {
        return new FuncTemplate<Panel?>(() =>
        {
            var panel = new StackPanel();
            // This panel matches the compact panel except for spacing, which is 10 instead of 8.
            panel.SetValue(StackPanel.SpacingProperty, 10d, BindingPriority.Template);
            return panel;
        });
    }
}
