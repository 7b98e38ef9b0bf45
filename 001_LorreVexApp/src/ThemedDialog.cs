/*
 * Builds a borderless WPF message window whose colours, font and primary button style come from
 * application resources, with fixed fallbacks when a key is missing. Build assembles a title bar,
 * an accent-marked message and a button row. It returns the window with a closure over a result
 * flag that the buttons set before closing. Show runs that window modally and reads the flag
 * afterwards.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LorreVex.App;

public static class ThemedDialog
{
    /// <summary>
    /// Kind picks both the accent colour and the buttons: Confirmation gets Yes and No, while every
    /// other kind gets a single OK and the default accent arm.
    /// </summary>
    public enum Kind { Information, Confirmation, Error }

    /// <summary>
    /// Resolves a brush from theme resources by key, falling back to a hard-coded colour
    /// so the dialog looks correct in any theme.
    /// </summary>
    private static Brush Themed(string resourceKey, Color fallback)
    {
        // TryFindResource returns null for a missing key, and the as cast gives null for a
        // resource that is not a Brush. Both cases fall back to a new solid brush of the given
        // colour.
        return Application.Current.TryFindResource(resourceKey) as Brush
            ?? new SolidColorBrush(fallback);
    }

    /// <summary>
    /// Shows a small modal dialog matching the app's window identity. Returns true when the
    /// user clicks Yes (only meaningful for confirmation dialogs).
    /// </summary>
    public static bool Show(string title, string message, Kind kind)
    {
        var (window, getResult) = Build(title, message, kind);
        window.ShowDialog();
        // ShowDialog blocks until the window closes, so this read sees the flag set by the clicked
        // button. A close without any button click leaves it false.
        return getResult();
    }

    /// <summary>
    /// Builds the themed modal window without showing it. The caller owns ShowDialog() (and
    /// can also use Show() for a non-modal window). Returns the window plus a function that
    /// reports the Yes/No result after the dialog closes.
    /// </summary>
    public static (Window window, Func<bool> getResult) Build(string title, string message, Kind kind)
    {
        // MainWindow can be null; the window then has no owner and centres on the screen instead
        // of on the owner.
        var owner = Application.Current.MainWindow;

        Brush accent = kind switch
        {
            Kind.Confirmation => Themed(ProtectedStrings.DialogAccentConfirmKey(), Color.FromRgb(180, 106, 0)),
            Kind.Error        => Themed(ProtectedStrings.DialogAccentErrorKey(),   Color.FromRgb(198, 40, 40)),
            _                 => Themed(ProtectedStrings.DialogAccentInfoKey(),    Color.FromRgb(30, 86, 217)),
        };

        var result = false;

        // WindowStyle.None removes the system title bar, so the title bar built below is the only
        // visible title and the only drag handle.
        var window = new Window
        {
            Title = title,
            Owner = owner,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Background = Themed(ProtectedStrings.DialogSurfaceBrushKey(), Colors.White),
            Foreground = Themed(ProtectedStrings.DialogTextBrushKey(), Color.FromRgb(15, 23, 42)),
            FontFamily = (Application.Current.TryFindResource(ProtectedStrings.DialogFontFamilyKey()) as FontFamily)
                         ?? new FontFamily(ProtectedStrings.DialogFontFamilyFallback()),
            BorderBrush = Themed(ProtectedStrings.DialogBorderBrushKey(), Color.FromRgb(11, 41, 90)),
            BorderThickness = new Thickness(1),
            MinWidth = 420,
            MaxWidth = 640
        };

        var titleBar = new Border
        {
            Background = Themed(ProtectedStrings.DialogBorderBrushKey(), Color.FromRgb(11, 41, 90)),
            Padding = new Thickness(18, 11, 18, 11),
            Child = new TextBlock
            {
                Text = title,
                Foreground = Themed(ProtectedStrings.DialogTitleTextBrushKey(), Colors.White),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold
            }
        };
        titleBar.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove throws InvalidOperationException unless the left button is down, which is
            // why the state is checked first.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                window.DragMove();
            }
        };

        var text = new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13.5,
            LineHeight = 20,
            MaxWidth = 560,
            VerticalAlignment = VerticalAlignment.Center
        };

        var accentMark = new Border
        {
            Width = 4,
            CornerRadius = new CornerRadius(2),
            Background = accent,
            Margin = new Thickness(0, 0, 14, 0)
        };

        // Column 0 auto-sizes to the 4-pixel accent mark, which stays in column 0 by default.
        // Column 1 takes the remaining width for the wrapped message.
        var bodyGrid = new Grid { Margin = new Thickness(18, 18, 22, 6) };
        bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bodyGrid.Children.Add(accentMark);
        Grid.SetColumn(text, 1);
        bodyGrid.Children.Add(text);

        Button MakeButton(string label, bool isPrimary, bool dialogResult)
        {
            var button = new Button
            {
                Content = label,
                MinWidth = 96,
                Margin = new Thickness(8, 0, 0, 0)
            };

            if (isPrimary)
            {
                var primaryStyle = Application.Current.TryFindResource(ProtectedStrings.PrimaryButtonStyleKey()) as Style;
                if (primaryStyle is not null)
                {
                    button.Style = primaryStyle;
                }
            }

            // The handler sets the shared flag before closing, so getResult, read after the close,
            // sees this button's value.
            button.Click += (_, _) => { result = dialogResult; window.Close(); };
            return button;
        }

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(18, 14, 14, 16)
        };

        // No is both default and cancel, so Enter and Escape both answer No. Yes is added first so
        // that it sits on the left.
        if (kind == Kind.Confirmation)
        {
            var noButton = MakeButton("No", isPrimary: false, dialogResult: false);
            noButton.IsDefault = true;
            noButton.IsCancel = true;
            buttonRow.Children.Add(MakeButton("Yes", isPrimary: true, dialogResult: true));
            buttonRow.Children.Add(noButton);
        }
        else
        {
            var okButton = MakeButton("OK", isPrimary: true, dialogResult: true);
            okButton.IsDefault = true;
            // The single OK button answers both Enter and Escape, so either key makes getResult
            // return true.
            okButton.IsCancel = true;
            buttonRow.Children.Add(okButton);
        }

        var root = new DockPanel();
        DockPanel.SetDock(titleBar, Dock.Top);
        DockPanel.SetDock(buttonRow, Dock.Bottom);
        root.Children.Add(titleBar);
        root.Children.Add(buttonRow);
        // By default a DockPanel fills its remaining space with the last child, so the body must
        // be added after the two docked bars.
        root.Children.Add(bodyGrid);

        window.Content = root;

        // The lambda reads result when it is called, not when Build returns. Calling it before any
        // button click gives false.
        return (window, () => result);
    }
}
