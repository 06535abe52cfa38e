using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace GARVARIA.UI.Helpers;

/// <summary>
/// Scope flag that allows non-English input through the
/// <see cref="EnglishOnlyTextInputFilter"/>.
///
/// Default: every TextBox accepts English input only —
/// non-English keystrokes and non-English paste are swallowed and the
/// <see cref="Services.KeyboardLanguageHint"/> pulses on the offending field.
///
/// To allow another language on a specific field, bind <see cref="AllowProperty"/>
/// to a ViewModel boolean:
///
/// <code>
/// xmlns:h="using:GARVARIA.UI.Helpers"
/// &lt;TextBox h:MultilingualInputScope.Allow="{Binding AllowNonEnglish}" /&gt;
/// </code>
///
/// </summary>
public sealed class MultilingualInputScope : AvaloniaObject
{
    /// <summary>
    /// inherits is false, so IsAllowed walks the ancestors itself instead of relying on property
    /// inheritance.
    /// </summary>
    public static readonly AttachedProperty<bool> AllowProperty =
        AvaloniaProperty.RegisterAttached<MultilingualInputScope, Control, bool>(
            "Allow", defaultValue: false, inherits: false);

    public static void SetAllow(Control element, bool value) =>
        element.SetValue(AllowProperty, value);

    public static bool GetAllow(Control element) =>
        element.GetValue(AllowProperty);

    /// <summary>
    /// Walks the visual ancestors of <paramref name="source"/> looking for a Control
    /// that has Allow=True set. Returns true if any ancestor (or the source itself)
    /// has the flag set. Returns false when not in a scope.
    /// </summary>
    public static bool IsAllowed(object? source)
    {
        // The source is checked first because GetVisualAncestors does not include the element
        // itself.
        if (source is Control c && GetAllow(c)) return true;
        // Sources that are not visuals, such as null, have no tree to search and count as not
        // allowed.
        if (source is not Visual v) return false;

        foreach (var ancestor in v.GetVisualAncestors())
        {
            // Any one ancestor with Allow set is enough; a descendant cannot set it back to false
            // to opt out again.
            if (ancestor is Control ctrl && GetAllow(ctrl)) return true;
        }
        return false;
    }
}
