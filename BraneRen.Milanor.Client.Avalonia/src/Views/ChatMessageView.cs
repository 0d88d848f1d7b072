/*
 * Code-behind for the chat message control; its constructor only initializes the component.
 */
namespace BraneRen.Milanor.Client.Avalonia.Views{
    public partial class ChatMessageView : global::Avalonia.Controls.UserControl
    {
        public ChatMessageView()
        {
            this.InitializeComponent(true);
        }
    }
}
