/*
 * Builds Avalonia data templates in code for the assistant view. Policy options render as text
 * blocks showing the item passed through the "PolicyLabel" converter resource. Each payment stage
 * renders as a card holding text boxes, option combo boxes and a remove button. Every binding is a
 * reflection binding resolved against the templated item, so a stage item must expose Name,
 * Amount, the option lists and their chosen values, RequiredArtifactKey and RemoveCommand.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace BraneRen.Milanor.Client.Avalonia.Views
{
    public partial class AssistantView : UserControl
    {
        private IDataTemplate CreatePolicyItemTemplate() =>
            new FuncDataTemplate<object>((_, _) => CreatePolicyLabel());

        private IDataTemplate CreatePolicySelectionTemplate() =>
            new FuncDataTemplate<object>((_, _) => CreatePolicyLabel());

        private TextBlock CreatePolicyLabel()
        {
            var label = new TextBlock();
            // With no Path, the binding targets the whole templated item. The converter is looked
            // up from this view, so if "PolicyLabel" is missing or is not an IValueConverter,
            // Converter is null and no conversion is applied.
            label.Bind(TextBlock.TextProperty, new ReflectionBinding
            {
                Converter = this.FindResource("PolicyLabel") as IValueConverter
            });
            return label;
        }

        private IDataTemplate CreatePaymentStageTemplate() =>
            new FuncDataTemplate<object>((_, _) =>
            {
                var card = new Border
                {
                    Padding = new Thickness(10, 10, 10, 10),
                    Margin = new Thickness(0, 0, 0, 8)
                };
                card.Classes.Add("card");

                var panel = new StackPanel { Spacing = 6 };
                card.Child = panel;

                // "*,100" gives the amount box a fixed 100-unit column, and the name box takes all
                // remaining width.
                var headerRow = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,100"),
                    ColumnSpacing = 6
                };

                var nameBox = new TextBox { PlaceholderText = "阶段名称" };
                nameBox.Bind(TextBox.TextProperty, new ReflectionBinding { Path = "Name" });
                headerRow.Children.Add(nameBox);

                var amountBox = new TextBox { PlaceholderText = "阶段金额" };
                Grid.SetColumn(amountBox, 1);
                amountBox.Bind(TextBox.TextProperty, new ReflectionBinding { Path = "Amount" });
                headerRow.Children.Add(amountBox);

                panel.Children.Add(headerRow);

                // Each combo box gets its own template instance. For example, this one lists
                // AmountTypes and writes the chosen entry to AmountType.
                panel.Children.Add(CreateOptionBox("AmountTypes", "AmountType", CreatePolicyItemTemplate()));
                panel.Children.Add(CreateOptionBox("Triggers", "Trigger", CreatePolicyItemTemplate()));
                panel.Children.Add(CreateOptionBox("ReleaseModes", "ReleaseMode", CreatePolicyItemTemplate()));

                var deliverableBox = new TextBox { PlaceholderText = "需完成的交付项名称，可留空" };
                deliverableBox.Bind(TextBox.TextProperty, new ReflectionBinding { Path = "RequiredArtifactKey" });
                panel.Children.Add(deliverableBox);

                var removeButton = new Button { Content = "移除此阶段" };
                removeButton.Bind(Button.CommandProperty, new ReflectionBinding { Path = "RemoveCommand" });
                panel.Children.Add(removeButton);

                return card;
            });

        /// <summary>
        /// itemsPath names the option collection on the stage item, and selectedPath names the
        /// property that holds the chosen entry.
        /// </summary>
        private static ComboBox CreateOptionBox(string itemsPath, string selectedPath, IDataTemplate itemTemplate)
        {
            var box = new ComboBox();
            box.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding { Path = itemsPath });
            box.Bind(ComboBox.SelectedItemProperty, new ReflectionBinding { Path = selectedPath });
            box.ItemTemplate = itemTemplate;
            return box;
        }
    }
}
