/*
 * Builds the item templates and panels for two lists in the task detail view, in code. One
 * template shows a captioned item (a name with a detail caption); the other shows a delivery file
 * as a card with a link button that removes it. Each template creates fresh controls for every
 * item and binds them to that item's properties. A click on a card's button reaches
 * RemoveDeliveryFile, which hands the file to the ConversationView that is this view's data
 * context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using BraneRen.Milanor.Client.Core;

namespace BraneRen.Milanor.Client.Avalonia.Views;

public partial class TaskDetailView : UserControl
{
    private void RemoveDeliveryFile(object? sender, RoutedEventArgs e)
    {
        // The button inherits the file as its DataContext from the card template. If either type
        // check fails, the click does nothing.
        if (sender is Button { DataContext: TaskDeliveryFileView file }
            && DataContext is ConversationView conversation)
        {
            conversation.RemoveDeliveryFile(file);
        }
    }

    private static FuncDataTemplate<object> CreateCaptionedItemTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 10
            };
            // An empty binding makes the whole item the tooltip.
            grid.Bind(ToolTip.TipProperty, new Binding());

            var text = new TextBlock();
            grid.Children.Add(text);
            text.Bind(TextBlock.TextProperty, new Binding("Name"));
            text.TextTrimming = TextTrimming.CharacterEllipsis;

            var caption = new TextBlock();
            grid.Children.Add(caption);
            // The caption sits in the Auto column and keeps its full width, so only the name in
            // the star column is trimmed with an ellipsis.
            Grid.SetColumn(caption, 1);
            caption.Bind(TextBlock.TextProperty, new Binding("Detail"));
            caption.Classes.Add("caption");
            caption.VerticalAlignment = VerticalAlignment.Center;

            return grid;
        });
    }

    private static FuncTemplate<Panel?> CreateCaptionedItemsPanel()
    {
        return new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 5 });
    }

    private FuncDataTemplate<TaskDeliveryFileView> CreateDeliveryFileTemplate()
    {
        return new FuncDataTemplate<TaskDeliveryFileView>((_, _) =>
        {
            var border = new Border
            {
                Padding = new Thickness(10, 4, 10, 4)
            };
            border.Classes.Add("softCard");

            var grid = new Grid();
            border.Child = grid;
            grid.ColumnDefinitions = new ColumnDefinitions("*,Auto");
            grid.ColumnSpacing = 10;

            var name = new TextBlock();
            grid.Children.Add(name);
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            name.VerticalAlignment = VerticalAlignment.Center;
            name.Bind(ToolTip.TipProperty, new Binding("Name"));

            var remove = new Button();
            grid.Children.Add(remove);
            Grid.SetColumn(remove, 1);
            remove.Classes.Add("link");
            remove.Content = "移除";
            // The handler is an instance method, which is why this factory, unlike the others, is
            // not static.
            remove.AddHandler(Button.ClickEvent, RemoveDeliveryFile);
            // The file itself is bound as the command parameter, but the click handler reads the
            // button's DataContext instead.
            remove.Bind(Button.CommandParameterProperty, new Binding());

            return border;
        });
    }

    private static FuncTemplate<Panel?> CreateDeliveryFilesPanel()
    {
        return new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 6 });
    }
}
