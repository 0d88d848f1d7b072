/*
 * Copies files the user picks into the view model's workspace directory and reports the outcome
 * through the view model's status. The picker comes from the control's top-level window. Each
 * local file is size-checked, given a non-clashing name and streamed across. I/O and access errors
 * become status text rather than escaping the async void handler. A second handler opens the
 * workspace folder in the system shell.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System.Diagnostics;
using BraneRen.Milanor.Client.Avalonia.ViewModels;

namespace BraneRen.Milanor.Client.Avalonia.Views;

public partial class LocalRuntimeView : UserControl
{
    public LocalRuntimeView()
    {
        InitializeComponent();
    }

    private async void ImportFiles(object? sender, RoutedEventArgs args)
    {
        // Returns silently when there is no view model or the control is not attached to a window,
        // since the picker needs that window's storage provider.
        if (DataContext is not LocalRuntimeViewModel model || TopLevel.GetTopLevel(this) is not TopLevel parent)
        {
            return;
        }

        try
        {
            IReadOnlyList<IStorageFile> files = await parent.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "导入 Agent 可使用的资料",
                AllowMultiple = true,
            });
            int imported = 0;
            foreach (var file in files)
            {
                string? source = file.TryGetLocalPath();
                // Picked items with no local file path are skipped and not counted.
                if (source is null)
                {
                    continue;
                }
                var sourceInfo = new FileInfo(source);
                // The limit is 20 MiB (20,971,520 bytes). An oversize file ends the loop, so files
                // copied before it stay in the workspace and the count message is not shown.
                if (sourceInfo.Length > 20L * 1024L * 1024L)
                {
                    throw new IOException("单个资料文件不能超过 20 MB。");
                }
                string target = Path.Combine(model.WorkspaceDirectory, Path.GetFileName(source));
                if (System.IO.File.Exists(target))
                {
                    // On a name clash, the first 8 hex digits of a new GUID become a prefix, e.g.
                    // "3f9a1c2e-notes.txt".
                    target = Path.Combine(model.WorkspaceDirectory, Guid.NewGuid().ToString("N")[..8] + "-" + Path.GetFileName(source));
                }
                await using var input = System.IO.File.OpenRead(source);
                // CreateNew throws IOException if the target already exists, so no file is
                // overwritten; the catch turns that error into a status message.
                await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write);
                await input.CopyToAsync(output);
                imported++;
            }
            model.ReportFileStatus($"已导入 {imported} 个资料文件。Agent 只能访问授权工作区。");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            model.ReportFileStatus(exception.Message);
        }
    }

    private void OpenWorkspace(object? sender, RoutedEventArgs args)
    {
        if (DataContext is LocalRuntimeViewModel model)
        {
            // UseShellExecute lets the operating system open the directory with its default
            // handler.
            Process.Start(new ProcessStartInfo(model.WorkspaceDirectory) { UseShellExecute = true });
        }
    }
}
