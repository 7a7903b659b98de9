using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using TitanPaint.App.Services;

namespace TitanPaint.App.Dialogs;

/// <summary>
/// The window every dialog builds on: the dialogs' chrome with the title on top, a body the
/// dialog fills, and a row of buttons at the bottom. The modeless windows build on it too.
/// </summary>
public abstract class DialogBase : Window
{
    private readonly StackPanel buttons = new()
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Right,
        Margin = new Thickness(24, 18, 24, 20),
    };

    /// <summary>
    /// The button Escape presses; null when the dialog has none.
    /// </summary>
    private Button? escapeButton;

    protected DialogBase(Window owner, string title)
    {
        Style = (Style)FindResource("DialogWindow");
        Owner = owner;
        Title = title;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        TextBlock caption = new()
        {
            Text = title,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(24, 18, 24, 14),
        };
        // With no standard title bar to grab, the title is the handle for moving the window;
        // DragMove throws unless the left button is down.
        caption.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        };

        DockPanel layout = new();
        DockPanel.SetDock(caption, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        layout.Children.Add(caption);
        layout.Children.Add(buttons);
        // The body scrolls when a resizable dialog is made smaller than its content.
        layout.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
            Padding = new Thickness(24, 0, 24, 0),
            Content = Body,
        });
        Border frame = new() { Child = layout };
        frame.SetResourceReference(StyleProperty, "DialogFrame");
        Content = frame;

        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            OnEscape();
        };
        // A dialog that grows, or opens near a screen edge, is moved back onto its own monitor.
        SizeChanged += (_, _) => ScreenArea.KeepInside(this);
        ContentRendered += (_, _) => ScreenArea.KeepInside(this);
    }

    /// <summary>What the dialog shows above its buttons.</summary>
    protected StackPanel Body { get; } = new();

    /// <summary>A wrapped paragraph of text no wider than maxWidth.</summary>
    protected TextBlock Paragraph(string text, double maxWidth) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = maxWidth,
        HorizontalAlignment = HorizontalAlignment.Left,
    };

    /// <summary>
    /// Adds a button to the row. A button with a non-null isCancel closes a dialog with accept as
    /// its result; isCancel true also makes it the button Escape presses, and null leaves the
    /// dialog open. Modeless windows close themselves from their own Click handlers: a window not
    /// shown as a dialog can't take a result.
    /// </summary>
    protected Button AddButton(string text, bool accept = false, bool isDefault = false, bool? isCancel = null)
    {
        Button button = new()
        {
            Content = text,
            IsDefault = isDefault,
            MinWidth = 96,
            Height = 32,
            Margin = new Thickness(8, 0, 0, 0),
        };
        // The default button is the accented one, as on the splash screen.
        if (isDefault) button.SetResourceReference(StyleProperty, "Btn.Accent");
        if (isCancel == true) escapeButton = button;
        if (isCancel != null)
            button.Click += (_, _) =>
            {
                // Only a window under ShowDialog makes the thread modal.
                if (ComponentDispatcher.IsThreadModal) DialogResult = accept;
            };
        buttons.Children.Add(button);
        return button;
    }

    /// <summary>Lets the user resize the dialog, down to the given size.</summary>
    protected void MakeResizable(double minWidth, double minHeight)
    {
        MinWidth = minWidth;
        MinHeight = minHeight;
        // Without a standard frame the grip is the only resize handle.
        ResizeMode = ResizeMode.CanResizeWithGrip;
    }

    /// <summary>
    /// Escape presses the dialog's Escape button, if it has one and it is enabled. The modeless
    /// windows close instead.
    /// </summary>
    protected virtual void OnEscape()
    {
        if (escapeButton is { IsEnabled: true }) escapeButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    }
}
