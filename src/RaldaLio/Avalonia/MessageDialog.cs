using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace RaldaLio.Avalonia;

/// <summary>
/// A small modal dialog owned by the launcher window.
/// </summary>
public static class MessageDialog
{
    public static Task ShowInfoAsync(Window owner, string title, string message)
    {
        return ShowAsync(owner, title, message, "OK", null);
    }

    /// <summary>
    /// True only for "Ja"; "Nein" and closing the dialog give false.
    /// </summary>
    public static Task<bool> ShowYesNoAsync(Window owner, string title, string message)
    {
        return ShowAsync(owner, title, message, "Ja", "Nein");
    }

    private static Task<bool> ShowAsync(Window owner, string title, string message, string confirmText, string? cancelText)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };

        var confirmButton = new Button { Content = confirmText, MinWidth = 80 };
        confirmButton.Click += (_, _) => dialog.Close(true);
        buttons.Children.Add(confirmButton);

        if (cancelText is not null)
        {
            var cancelButton = new Button { Content = cancelText, MinWidth = 80 };
            cancelButton.Click += (_, _) => dialog.Close(false);
            buttons.Children.Add(cancelButton);
        }

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 16,
            Children =
            {
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                buttons
            }
        };

        return dialog.ShowDialog<bool>(owner);
    }
}
