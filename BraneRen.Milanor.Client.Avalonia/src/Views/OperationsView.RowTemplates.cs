/*
 * Builds Avalonia controls in code for showing operation entries: a row template that stacks a
 * bold title over a smaller detail line, a one-line summary joining kind, status and time, and a
 * wrapping message block. Each control gets its text from bindings by property name, so values
 * appear only once its DataContext exposes those properties.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using BraneRen.Milanor.Client.Avalonia.ViewModels;

namespace BraneRen.Milanor.Client.Avalonia.Views;

public partial class OperationsView : UserControl
{
    internal static IDataTemplate CreateOperationsRowTemplate()
    {
        // Both lambda arguments are ignored, so each item gets a new panel whose text comes from
        // the bindings below.
        return new FuncDataTemplate<OperationsRow>((_, _) =>
        {
            var panel = new StackPanel
            {
                Spacing = 3,
                Margin = new Thickness(4)
            };

            var title = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeight.SemiBold
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            panel.Children.Add(title);

            var detail = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12
            };
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
            panel.Children.Add(detail);

            return panel;
        });
    }

    internal static Control BuildOperationSummary()
    {
        // A separate Run per value keeps the " · " separators fixed while each bound value updates
        // on its own.
        var kindRun = new Run();
        kindRun.Bind(Run.TextProperty, new Binding("Kind"));

        var statusRun = new Run();
        statusRun.Bind(Run.TextProperty, new Binding("Status"));

        var timeRun = new Run();
        timeRun.Bind(Run.TextProperty, new Binding("Time"));

        return new TextBlock
        {
            Inlines = new InlineCollection
            {
                kindRun,
                new Run(" · "),
                statusRun,
                new Run(" · "),
                timeRun
            }
        };
    }

    internal static Control BuildOperationMessage()
    {
        var message = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        return message;
    }
}
