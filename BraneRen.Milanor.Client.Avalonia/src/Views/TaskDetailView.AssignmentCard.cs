/*
 * Builds the visual tree of one assignment card for TaskDetailView: a bordered panel holding a
 * header row (title, two pills and a caption), a list of reward entries and a row of action
 * buttons. Every shown value, visibility flag and button command is attached through
 * CreateBinding, which turns a property descriptor into a compiled binding resolved against one
 * shared XAML context. The reward list does not build its rows here; its item template defers to
 * BuildRewardEntryRow, which runs once per RewardEntryRowViewModel item. The finished card is
 * returned as an object so it can serve as template content.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using BraneRen.Milanor.Client.Avalonia.Controls;
using BraneRen.Milanor.Client.Avalonia.ViewModels;

namespace BraneRen.Milanor.Client.Avalonia.Views;

public partial class TaskDetailView : UserControl
{
    private partial class TemplateBuilders
    {
        /// <summary>
        /// Marked unsafe only because the item template below takes a function pointer to
        /// BuildRewardEntryRow; the rest of the method is ordinary control construction.
        /// </summary>
        public static unsafe object BuildAssignmentCard(IServiceProvider serviceProvider)
        {
            // This one context is passed to every CreateBinding call and to the deferred row
            // factory, so all bindings on the card and its rows share the same template scope.
            XamlIlContext.Context<TaskDetailView> context = CreateContext(serviceProvider);

            var card = new Border
            {
                Padding = new Thickness(14d, 14d, 14d, 14d)
            };
            card.Classes.Add("card");
            // The card is registered as the intermediate root before any child is created or
            // bound, so the context already refers to the card while the bindings below are
            // provided.
            context.IntermediateRoot = card;

            var body = new StackPanel
            {
                Spacing = 8d
            };
            card.Child = body;

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8d
            };
            body.Children.Add(header);

            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 13d,
                VerticalAlignment = VerticalAlignment.Center
            };
            title.Bind(TextBlock.TextProperty, CreateBinding(context, TextBlock.TextProperty, XamlIlHelpers.gen()));
            header.Children.Add(title);

            var statusPill = new Pill();
            // The status pill has no visibility binding, so it stays shown whenever the card is.
            statusPill.Bind(ContentControl.ContentProperty, CreateBinding(context, ContentControl.ContentProperty, XamlIlHelpers.gep()));
            header.Children.Add(statusPill);

            var secondPill = new Pill();
            secondPill.Bind(ContentControl.ContentProperty, CreateBinding(context, ContentControl.ContentProperty, XamlIlHelpers.ger()));
            // Unlike the status pill, this pill binds its visibility separately from its content,
            // so the view model can hide it even while content is set.
            secondPill.Bind(Visual.IsVisibleProperty, CreateBinding(context, Visual.IsVisibleProperty, XamlIlHelpers.geu()));
            header.Children.Add(secondPill);

            var caption = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            caption.Classes.Add("caption");
            caption.Bind(TextBlock.TextProperty, CreateBinding(context, TextBlock.TextProperty, XamlIlHelpers.gew()));
            caption.Bind(Visual.IsVisibleProperty, CreateBinding(context, Visual.IsVisibleProperty, XamlIlHelpers.gey()));
            header.Children.Add(caption);

            var rewardEntries = new ItemsControl();
            rewardEntries.Bind(ItemsControl.ItemsSourceProperty, CreateBinding(context, ItemsControl.ItemsSourceProperty, XamlIlHelpers.gfa()));
            // Visibility is bound on its own rather than derived from the items source, so the
            // view model decides when the list is hidden, whatever the item count.
            rewardEntries.Bind(Visual.IsVisibleProperty, CreateBinding(context, Visual.IsVisibleProperty, XamlIlHelpers.gfc()));
            // This template only applies to items of type RewardEntryRowViewModel. Its row content
            // is built later by BuildRewardEntryRow, once per item, not here.
            rewardEntries.ItemTemplate = new DataTemplate
            {
                DataType = typeof(RewardEntryRowViewModel),
                Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&BuildRewardEntryRow, context)
            };
            body.Children.Add(rewardEntries);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8d
            };
            body.Children.Add(actions);

            var approveButton = new Button { Content = "通过申请" };
            approveButton.Classes.Add("warm");
            // Approve and reject use the same visibility accessor, gfo(), so they always appear
            // and disappear together while keeping separate commands.
            approveButton.Bind(Visual.IsVisibleProperty, CreateBinding(context, Visual.IsVisibleProperty, XamlIlHelpers.gfo()));
            approveButton.Bind(Button.CommandProperty, CreateBinding(context, Button.CommandProperty, XamlIlHelpers.gfq()));
            actions.Children.Add(approveButton);

            var rejectButton = new Button { Content = "拒绝" };
            rejectButton.Classes.Add("secondary");
            rejectButton.Bind(Visual.IsVisibleProperty, CreateBinding(context, Visual.IsVisibleProperty, XamlIlHelpers.gfo()));
            rejectButton.Bind(Button.CommandProperty, CreateBinding(context, Button.CommandProperty, XamlIlHelpers.gfs()));
            actions.Children.Add(rejectButton);

            var awardButton = new Button { Content = "选它中标" };
            awardButton.Classes.Add("warm");
            // The award, return and settle buttons each have their own visibility and command
            // accessor, so each can be shown independently of the others.
            awardButton.Bind(Visual.IsVisibleProperty, CreateBinding(context, Visual.IsVisibleProperty, XamlIlHelpers.gfu()));
            awardButton.Bind(Button.CommandProperty, CreateBinding(context, Button.CommandProperty, XamlIlHelpers.gfw()));
            actions.Children.Add(awardButton);

            var returnButton = new Button { Content = "退回" };
            returnButton.Classes.Add("secondary");
            returnButton.Bind(Visual.IsVisibleProperty, CreateBinding(context, Visual.IsVisibleProperty, XamlIlHelpers.gfy()));
            returnButton.Bind(Button.CommandProperty, CreateBinding(context, Button.CommandProperty, XamlIlHelpers.gga()));
            actions.Children.Add(returnButton);

            var settleButton = new Button { Content = "结算奖励" };
            settleButton.Classes.Add("success");
            settleButton.Bind(Visual.IsVisibleProperty, CreateBinding(context, Visual.IsVisibleProperty, XamlIlHelpers.ggc()));
            settleButton.Bind(Button.CommandProperty, CreateBinding(context, Button.CommandProperty, XamlIlHelpers.gge()));
            actions.Children.Add(settleButton);

            return card;
        }

        /// <summary>
        /// Sets the target property on the shared context, builds a one-segment compiled path over
        /// the given property using a property-changed accessor, so the target updates when the
        /// view model raises PropertyChanged, then asks the extension to provide the binding.
        /// </summary>
        private static BindingBase CreateBinding(XamlIlContext.Context<TaskDetailView> context, AvaloniaProperty target, IPropertyInfo property)
        {
            // Must be set before ProvideValue, since the extension receives the context and can
            // read which property it is binding to.
            context.ProvideTargetProperty = target;
            BindingBase binding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(context);
            // Cleared afterwards so the shared context carries no stale target into the next
            // binding or the deferred row factory.
            context.ProvideTargetProperty = null;
            return binding;
        }
    }
}
