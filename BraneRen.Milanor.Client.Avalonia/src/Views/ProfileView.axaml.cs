/*
 * Lets the user pick one image file through the window's storage provider and hands its local path
 * to the profile view model's avatar upload.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using BraneRen.Milanor.Client.Avalonia.ViewModels;

namespace BraneRen.Milanor.Client.Avalonia.Views;

public partial class ProfileView : UserControl
{
    public ProfileView()
    {
        InitializeComponent();
    }

    private async void ChooseAvatar(object? sender, RoutedEventArgs args)
    {
        // Nothing happens unless a ProfileViewModel is bound and the control is attached to a top
        // level, which supplies the storage provider.
        if (DataContext is not ProfileViewModel model
            || TopLevel.GetTopLevel(this) is not { } top)
        {
            return;
        }

        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "选择头像（最大 1 MB）",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("图片")
                {
                    Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp"],
                }
            ],
        });

        // A cancelled picker yields no files, and an item without a local path yields null, so in
        // both cases no upload starts.
        if (files.FirstOrDefault()?.TryGetLocalPath() is { } path)
        {
            await model.UploadAvatarAsync(path);
        }
    }
}
