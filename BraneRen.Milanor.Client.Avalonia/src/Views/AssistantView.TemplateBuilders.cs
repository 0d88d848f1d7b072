/*
 * Builds the controls behind AssistantView's data templates and items panels, each builder taking
 * a service provider that resolves static resources at build time. Build_15, Build_16 and Build_17
 * share one helper that makes a text block showing its data context through the converter resource
 * named "PolicyLabel". The reward tier card stacks a header, a three-column input row bound to
 * From, To and UnitAmount, and a remove button bound to RemoveCommand. The two items panels differ
 * only in spacing: 6 versus 10.
 */
using System;
using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Data;
using global::Avalonia.Data.Converters;
using global::Avalonia.Media;
using global::Avalonia.Markup.Xaml.MarkupExtensions;
namespace BraneRen.Milanor.Client.Avalonia.Views{
    public partial class AssistantView : global::Avalonia.Controls.UserControl
    {
        private partial class TemplateBuilders
        {
            public static object Build_15(IServiceProvider serviceProvider)
            {
                // Each of the three builders returns a fresh, identical label, so no control
                // instance is shared between template uses.
                return BuildPolicyLabel(serviceProvider);
            }
            public static object Build_16(IServiceProvider serviceProvider)
            {
                return BuildPolicyLabel(serviceProvider);
            }
            public static object Build_17(IServiceProvider serviceProvider)
            {
                return BuildPolicyLabel(serviceProvider);
            }
            private static TextBlock BuildPolicyLabel(IServiceProvider serviceProvider)
            {
                var label = new TextBlock();
                // A binding with no path targets the data context itself, and the converter turns
                // it into the label text. If the resource does not implement IValueConverter, the
                // cast throws InvalidCastException while the template is being built.
                label.Bind(
                    TextBlock.TextProperty,
                    new ReflectionBindingExtension
                    {
                        Converter = (IValueConverter)new StaticResourceExtension("PolicyLabel").ProvideValue(serviceProvider)
                    });
                return label;
            }
            public static object BuildRewardTierCard(IServiceProvider serviceProvider)
            {
                // The 8-unit bottom margin separates stacked cards, and the "card" class lets
                // styles target them.
                var card = new Border
                {
                    Padding = new Thickness(10d, 10d, 10d, 10d),
                    Margin = new Thickness(0d, 0d, 0d, 8d)
                };
                card.Classes.Add("card");

                var panel = new StackPanel { Spacing = 6d };
                card.Child = panel;

                panel.Children.Add(new TextBlock
                {
                    Text = "起始数量 / 截止数量（空为不限） / 单价",
                    TextWrapping = TextWrapping.Wrap
                });

                var inputRow = new Grid();
                panel.Children.Add(inputRow);
                // Three equal star columns each get a third of the width left after the two 6-unit
                // gaps.
                inputRow.ColumnDefinitions = new ColumnDefinitions {
                    new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1d, GridUnitType.Star))
                };
                inputRow.ColumnSpacing = 6d;

                // No column is set, so this box stays in column 0, and the minimum of 1 keeps the
                // starting quantity from going below 1.
                var minimumQuantity = new NumericUpDown();
                inputRow.Children.Add(minimumQuantity);
                minimumQuantity.Bind(NumericUpDown.ValueProperty, new ReflectionBindingExtension("From"));
                minimumQuantity.Minimum = 1m;

                // The upper bound is a text box, not a numeric box, so it can be left empty, which
                // the header treats as no limit.
                var maximumQuantity = new TextBox();
                inputRow.Children.Add(maximumQuantity);
                Grid.SetColumn(maximumQuantity, 1);
                maximumQuantity.Bind(TextBox.TextProperty, new ReflectionBindingExtension("To"));
                maximumQuantity.PlaceholderText = "截止数量";

                var price = new TextBox();
                inputRow.Children.Add(price);
                Grid.SetColumn(price, 2);
                price.Bind(TextBox.TextProperty, new ReflectionBindingExtension("UnitAmount"));
                price.PlaceholderText = "单价";

                var removeButton = new Button();
                panel.Children.Add(removeButton);
                removeButton.Content = "移除此区间";
                // RemoveCommand is looked up on each tier's own data context.
                removeButton.Bind(Button.CommandProperty, new ReflectionBindingExtension("RemoveCommand"));

                return card;
            }
            public static object BuildCompactItemsPanel(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel();
                // Setting the spacing at template priority rather than as a local value lets a
                // later local value take precedence.
                panel.SetValue(StackPanel.SpacingProperty, 6d, BindingPriority.Template);
                return panel;
            }
            public static object BuildSpaciousItemsPanel(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel();
                panel.SetValue(StackPanel.SpacingProperty, 10d, BindingPriority.Template);
                return panel;
            }
        }
    }
}
