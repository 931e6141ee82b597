using System.Windows;
using System.Windows.Input;

namespace SqlRestore.App.Services;

/// <summary>
/// Stops Ctrl+C / Ctrl+X from reaching an element unless the caller allows it. Refusing the command
/// before it executes is what keeps the text off the clipboard.
/// </summary>
public static class CopyGuard
{
    /// <summary>
    /// Hooks <see cref="ApplicationCommands.Copy"/> and <see cref="ApplicationCommands.Cut"/> on
    /// <paramref name="element"/>. <paramref name="isAllowed"/> runs fresh on every attempt;
    /// <paramref name="onBlocked"/> is where the caller states why, so the refusal is never silent.
    /// </summary>
    public static void Attach(UIElement element, Func<bool> isAllowed, Action onBlocked)
    {
        // The preview handler runs before the control's own copy handler, so marking it handled
        // stops the text before it reaches the clipboard.
        CommandManager.AddPreviewExecutedHandler(element, (_, e) =>
        {
            // Every other command, paste included, passes through unchanged.
            if (e.Command != ApplicationCommands.Copy && e.Command != ApplicationCommands.Cut)
                return;

            if (isAllowed())
                return;

            e.Handled = true;
            onBlocked();
        });
    }
}
