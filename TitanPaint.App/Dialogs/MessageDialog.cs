/*
 * Offers three static entry points, each building a private MessageDialog around one wrapped
 * paragraph, adding its buttons and showing it modally: a confirmation that reports whether the
 * accept button was chosen, an information notice with an optional copy-to-clipboard button, and
 * an error notice.
 */
using System.Windows;
using System.Windows.Controls;
using TitanPaint.App.Services;

namespace TitanPaint.App.Dialogs;

/// <summary>A modal message box built on <see cref="DialogBase"/>.</summary>
public sealed class MessageDialog : DialogBase
{
    /// <summary>
    /// Only the factory methods below create instances; the message becomes one paragraph laid out
    /// by the base helper at a width of 460.
    /// </summary>
    private MessageDialog(Window owner, string title, string message) : base(owner, title)
        => Body.Children.Add(Paragraph(message, 460));

    /// <summary>A yes/no question.</summary>
    public static bool Confirm(Window owner, string message, string acceptText)
    {
        var box = new MessageDialog(owner, Loc.Get("Confirm.Title"), message);
        box.AddButton(Loc.Get("Common.Cancel"), accept: false, isDefault: false, isCancel: true);
        box.AddButton(acceptText, accept: true, isDefault: true, isCancel: false);
        // ShowDialog returns a nullable bool, and both null and false count as declined, so any
        // way of closing other than the accept button yields false.
        return box.ShowDialog() == true;
    }

    /// <summary>An informational notice with a single OK button and an optional
    /// copy-to-clipboard button.</summary>
    public static void ShowInfo(Window owner, string title, string message, string? copyText = null, string? copyLabel = null)
    {
        var box = new MessageDialog(owner, title, message);
        if (copyText != null)
        {
            // Added only when there is text to copy; the label falls back to the localised "Copy"
            // text when none is given.
            var copy = box.AddButton(copyLabel ?? Loc.Get("Common.Copy"), accept: false, isDefault: false, isCancel: null);
            copy.Click += (_, _) =>
            {
                // Clipboard.SetText can throw ExternalException when another process holds the
                // clipboard; that case is swallowed and the label stays as it was, while a
                // successful copy prefixes a check mark as feedback.
                try { System.Windows.Clipboard.SetText(copyText); copy.Content = "✓ " + (copyLabel ?? Loc.Get("Common.Copy")); }
                catch (System.Runtime.InteropServices.ExternalException) { /* clipboard busy */ }
            };
        }
        box.AddButton(Loc.Get("Common.Ok"), accept: true, isDefault: true, isCancel: true);
        box.ShowDialog();
    }

    /// <summary>A failure notice with a single close button.</summary>
    public static void ShowError(Window owner, string message, string? title = null)
    {
        var box = new MessageDialog(owner, title ?? Loc.Get("Error.Title"), message);
        // Without a caller-supplied title the localised error title is used.
        box.AddButton(Loc.Get("Common.Close"), accept: true, isDefault: true, isCancel: true);
        box.ShowDialog();
    }
}
