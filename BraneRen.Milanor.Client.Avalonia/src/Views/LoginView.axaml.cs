/*
 * Code-behind for a login control that limits the username box to ASCII letters, digits, hyphen
 * and underscore, for both typed and pasted text, and lets the control act as a title bar that
 * drags, minimizes, maximizes and closes its host window. Typed input is filtered by a tunneling
 * handler registered in the constructor, while paste goes through a separate async handler. The
 * window actions do nothing unless the control's top level is a Window.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;

namespace BraneRen.Milanor.Client.Avalonia.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
        // Tunnel routing lets the filter see text before the box inserts it, so marking it handled
        // drops the input.
        UsernameInput.AddHandler(InputElement.TextInputEvent, FilterUsernameInput, RoutingStrategies.Tunnel);
    }

    private static bool IsUsernameCharacter(char character)
    {
        return char.IsAsciiLetterOrDigit(character) || character == '-' || character == '_';
    }

    private static void FilterUsernameInput(object? sender, TextInputEventArgs e)
    {
        // Null text passes. One bad character rejects the whole chunk, so typing or composing
        // "ab!" inserts nothing.
        if (e.Text is not null && !e.Text.All(IsUsernameCharacter))
        {
            e.Handled = true;
        }
    }

    private async void PasteUsername(object? sender, RoutedEventArgs e)
    {
        // Marked handled up front so the box's own paste doesn't also run unfiltered.
        e.Handled = true;
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            return;
        }

        // The text and selection are captured so that, after the await, the paste is dropped if
        // the user edited, moved the selection or hid the box meanwhile.
        var originalText = UsernameInput.Text;
        var start = UsernameInput.SelectionStart;
        var end = UsernameInput.SelectionEnd;
        try
        {
            var text = await clipboard.TryGetTextAsync().ConfigureAwait(true);
            if (!string.IsNullOrEmpty(text)
                && text.All(IsUsernameCharacter)
                && UsernameInput.IsEffectivelyVisible
                && UsernameInput.Text == originalText
                && UsernameInput.SelectionStart == start
                && UsernameInput.SelectionEnd == end)
            {
                // Replaces the captured selection; with an empty selection this inserts at the
                // caret.
                UsernameInput.SelectedText = text;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or ExternalException)
        {
            // The platform can reject holding/reading the clipboard; paste
            // simply does nothing.
        }
    }

    private void CloseServiceSettings(object? sender, RoutedEventArgs e)
    {
        ServiceSettingsButton.Flyout?.Hide();
    }

    private void BeginWindowMove(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
            && TopLevel.GetTopLevel(this) is Window window)
        {
            window.BeginMoveDrag(e);
        }
    }

    private void MinimizeWindow(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is Window window)
        {
            window.WindowState = WindowState.Minimized;
        }
    }

    private void ToggleMaximizeWindow(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is Window window)
        {
            // Maximized goes back to Normal; any other state, including Minimized, becomes
            // Maximized.
            window.WindowState = window.WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }
    }

    private void CloseWindow(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is Window window)
        {
            window.Close();
        }
    }
}
