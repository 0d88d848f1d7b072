/*
 * Scroll handling and code-built item templates for the task detail view. The constructor loads
 * the markup, then wires data-context, load and viewport events so the output scroller is pulled
 * to its end and the evidence scroller back to its left edge. Both scroll helpers post their work
 * to the UI dispatcher at Background priority, so it runs after pending layout. The nested
 * builders create the reward rows, timeline entries, a compact items panel and text cards, each
 * bound by property name to its item's data context.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using BraneRen.Milanor.Client.Avalonia.ViewModels;

namespace BraneRen.Milanor.Client.Avalonia.Views;

public partial class TaskDetailView : UserControl
{
    public TaskDetailView()
    {
        // The markup load comes first because the handlers below attach to OutputScroller and
        // EvidenceScroller from the loaded tree.
        AvaloniaXamlLoader.Load(this);
        DataContextChanged += (_, _) => ScheduleScrollOutputToEnd();
        Loaded += (_, _) => ScheduleScrollOutputToEnd();
        // The viewport changes whenever content grows or the control resizes, so the output stays
        // pinned to its newest lines as text arrives.
        OutputScroller.EffectiveViewportChanged += (_, _) => ScheduleScrollOutputToEnd();
        EvidenceScroller.EffectiveViewportChanged += (_, _) => ScheduleScrollEvidenceToStart();
    }

    private void ScheduleScrollOutputToEnd()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Forcing layout before scrolling makes ScrollToEnd use the current extent, not one
            // measured before new content was added.
            OutputScroller.UpdateLayout();
            OutputScroller.ScrollToEnd();
            // A second Background post scrolls again after any layout queued by the first scroll,
            // catching extent that grew in that pass.
            Dispatcher.UIThread.Post(OutputScroller.ScrollToEnd, DispatcherPriority.Background);
        }, DispatcherPriority.Background);
    }

    private void ScheduleScrollEvidenceToStart()
    {
        // Returning at offset zero stops a loop: ScrollToHome changes the viewport, which raises
        // this handler again, and the check ends it once home is reached.
        if (EvidenceScroller.Offset.X == 0)
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            EvidenceScroller.UpdateLayout();
            EvidenceScroller.ScrollToHome();
            Dispatcher.UIThread.Post(EvidenceScroller.ScrollToHome, DispatcherPriority.Background);
        }, DispatcherPriority.Background);
    }

    private partial class TemplateBuilders
    {
        public static object BuildRewardEntryRow(IServiceProvider serviceProvider)
        {
            // With 8 px spacing, the two fixed columns take 110 and 90 px, the button column sizes
            // to its content, and the status caption fills what remains.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("110,90,*,Auto"),
                ColumnSpacing = 8d,
                Margin = new Thickness(0d, 2d, 0d, 2d)
            };

            grid.Children.Add(new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("TaskCode"),
                FontSize = 12d,
                VerticalAlignment = VerticalAlignment.Center
            });

            grid.Children.Add(new TextBlock
            {
                [Grid.ColumnProperty] = 1,
                [!TextBlock.TextProperty] = new Binding("CurrentStatus"),
                FontSize = 12d,
                VerticalAlignment = VerticalAlignment.Center
            });

            grid.Children.Add(new TextBlock
            {
                [Grid.ColumnProperty] = 2,
                Classes = { "caption" },
                [!TextBlock.TextProperty] = new Binding("CurrentStatusText"),
                VerticalAlignment = VerticalAlignment.Center
            });

            // The button appears only when CanOpenSalaryLoanPortal is true.
            grid.Children.Add(new Button
            {
                [Grid.ColumnProperty] = 3,
                Classes = { "secondary" },
                Content = "放款",
                [!Visual.IsVisibleProperty] = new Binding("CanOpenSalaryLoanPortal"),
                [!Button.CommandProperty] = new Binding("OpenSalaryLoanPortalCommand")
            });

            return grid;
        }

        public static object BuildTimelineItem(IServiceProvider serviceProvider)
        {
            // The 8 px first column holds both the connector line and the dot, which overlap
            // there.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("8,*"),
                ColumnSpacing = 10d
            };

            var line = new Border
            {
                Width = 1d,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0d, 6d, 0d, -6d),
                [!Visual.IsVisibleProperty] = new Binding("ShowWorkLog")
            };
            line.Bind(Border.BackgroundProperty, line.GetResourceObservable("LineBrush"));
            grid.Children.Add(line);

            var point = new Ellipse
            {
                Classes = { "timelinePoint" },
                Width = 8d,
                Height = 8d,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0d, 5d, 0d, 0d)
            };
            // BindClass adds the latestEvent style class while IsLatestEvent is true and removes
            // it otherwise; the title does the same.
            point.BindClass("latestEvent", new Binding("IsLatestEvent"), null);
            grid.Children.Add(point);

            var panel = new StackPanel
            {
                [Grid.ColumnProperty] = 1,
                Spacing = 1d,
                Margin = new Thickness(0d, 0d, 0d, 8d)
            };

            var title = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("DisplayTitle"),
                FontWeight = FontWeight.SemiBold,
                FontSize = 13d,
                TextWrapping = TextWrapping.Wrap
            };
            title.BindClass("latestEvent", new Binding("IsLatestEvent"), null);
            panel.Children.Add(title);

            panel.Children.Add(new TextBlock
            {
                Classes = { "caption" },
                [!TextBlock.TextProperty] = new Binding("DisplayDetail"),
                TextWrapping = TextWrapping.Wrap
            });

            grid.Children.Add(panel);

            return grid;
        }

        public static object BuildCompactItemsPanel(IServiceProvider serviceProvider)
        {
            return new StackPanel
            {
                Spacing = 8d
            };
        }

        public static object BuildSoftTextCard(IServiceProvider serviceProvider)
        {
            return new Border
            {
                Classes = { "softCard" },
                Padding = new Thickness(10d),
                Child = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding(),
                    TextWrapping = TextWrapping.Wrap
                }
            };
        }
    }
}
