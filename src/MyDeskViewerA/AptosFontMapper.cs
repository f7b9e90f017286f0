/*
 * Registers an extra "AptosFont" step on the static property mappers of MAUI's text-bearing
 * handlers. That step replaces each matching control's FontFamily with the Aptos face chosen by
 * Resolve from its FontAttributes. The step runs as part of the handler's full property mapping,
 * so pages need no font settings of their own. Labels also get each FormattedText span resolved
 * individually through Apply, because every span carries its own attributes.
 */
namespace pl.elmetix.MyDeskViewerA;

/// <summary>
/// Application-level font mapper that globally applies the Aptos custom font
/// family to the text controls without requiring any changes to page source code.
///
/// Resolve(bold, italic) → bold ? (italic ? "AptosDisplayBoldItalic" : "AptosDisplayBold")
///                         : (italic ? "AptosDisplayItalic" : "AptosDisplay")
/// </summary>
internal static class AptosFontMapper
{
    private const string Regular    = "AptosDisplay";
    private const string Bold       = "AptosDisplayBold";
    private const string Italic     = "AptosDisplayItalic";
    private const string BoldItalic = "AptosDisplayBoldItalic";

    /// <summary>
    /// Mappers are static and shared by every handler instance, so appending twice would run each
    /// action twice per view; this flag prevents that.
    /// </summary>
    private static bool configured;

    public static void Configure()
    {
        if (configured)
            return;

        configured = true;

        // The same key is reused on each mapper; each handler type has its own mapper, so the keys
        // do not collide.
        Microsoft.Maui.Handlers.LabelHandler.Mapper.AppendToMapping("AptosFont", (_, view) =>
        {
            // The mapper hands over the cross-platform interface view, so the concrete control
            // type is checked before its FontAttributes are read.
            if (view is Microsoft.Maui.Controls.Label label)
                Apply(label);
        });

        Microsoft.Maui.Handlers.ButtonHandler.Mapper.AppendToMapping("AptosFont", (_, view) =>
        {
            if (view is Microsoft.Maui.Controls.Button button)
                button.FontFamily = Resolve(button.FontAttributes);
        });

        Microsoft.Maui.Handlers.EntryHandler.Mapper.AppendToMapping("AptosFont", (_, view) =>
        {
            if (view is Microsoft.Maui.Controls.Entry entry)
                entry.FontFamily = Resolve(entry.FontAttributes);
        });

        Microsoft.Maui.Handlers.EditorHandler.Mapper.AppendToMapping("AptosFont", (_, view) =>
        {
            if (view is Microsoft.Maui.Controls.Editor editor)
                editor.FontFamily = Resolve(editor.FontAttributes);
        });

        Microsoft.Maui.Handlers.SearchBarHandler.Mapper.AppendToMapping("AptosFont", (_, view) =>
        {
            if (view is Microsoft.Maui.Controls.SearchBar searchBar)
                searchBar.FontFamily = Resolve(searchBar.FontAttributes);
        });

        Microsoft.Maui.Handlers.PickerHandler.Mapper.AppendToMapping("AptosFont", (_, view) =>
        {
            if (view is Microsoft.Maui.Controls.Picker picker)
                picker.FontFamily = Resolve(picker.FontAttributes);
        });

        Microsoft.Maui.Handlers.DatePickerHandler.Mapper.AppendToMapping("AptosFont", (_, view) =>
        {
            if (view is Microsoft.Maui.Controls.DatePicker datePicker)
                datePicker.FontFamily = Resolve(datePicker.FontAttributes);
        });

        Microsoft.Maui.Handlers.TimePickerHandler.Mapper.AppendToMapping("AptosFont", (_, view) =>
        {
            if (view is Microsoft.Maui.Controls.TimePicker timePicker)
                timePicker.FontFamily = Resolve(timePicker.FontAttributes);
        });

        Microsoft.Maui.Handlers.RadioButtonHandler.Mapper.AppendToMapping("AptosFont", (_, view) =>
        {
            if (view is Microsoft.Maui.Controls.RadioButton radioButton)
                radioButton.FontFamily = Resolve(radioButton.FontAttributes);
        });
    }

    /// <summary>
    /// A span marked Bold inside a regular label ends up as AptosDisplayBold, while the label
    /// itself stays AptosDisplay.
    /// </summary>
    private static void Apply(Microsoft.Maui.Controls.Label label)
    {
        label.FontFamily = Resolve(label.FontAttributes);

        if (label.FormattedText is not null)
        {
            // Spans are resolved only when this mapping runs.
            foreach (var span in label.FormattedText.Spans)
                span.FontFamily = Resolve(span.FontAttributes);
        }
    }

    private static string Resolve(Microsoft.Maui.Controls.FontAttributes attributes)
    {
        // FontAttributes is a flags enum, so Bold | Italic sets both booleans, and the combined
        // case must be tested first, before the bold-only branch.
        bool bold   = attributes.HasFlag(Microsoft.Maui.Controls.FontAttributes.Bold);
        bool italic = attributes.HasFlag(Microsoft.Maui.Controls.FontAttributes.Italic);

        if (bold && italic) return BoldItalic;
        if (bold)           return Bold;
        if (italic)         return Italic;
        return Regular;
    }
}
