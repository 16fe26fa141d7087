using System.Windows;

namespace PdfG;

/// <summary>
/// One widget of a form field. Index is the annotation's index on its page, as in the page's
/// /Annots; Bounds are in page space; Flags are the field's /Ff bits.
/// </summary>
public sealed record FormField(int Page, int Index, string Name, string DisplayName, FormKind Kind, Rect Bounds,
    string Value, bool Checked, string ExportValue, int Flags, string[] Options, int[] Selected)
{
    public bool Required => (Flags & 2) != 0;
    // Read-only (bit 1) and password (bit 14) fields, buttons and signatures cannot be filled here.
    public bool Editable => (Flags & 1) == 0 && (Flags & 0x2000) == 0 && Kind is not (FormKind.Button or FormKind.Signature or FormKind.Unknown);
    public bool Multiline => Kind == FormKind.Text && (Flags & 1 << 12) != 0;
    public bool EditableChoice => Kind == FormKind.ComboBox && (Flags & 1 << 18) != 0;
    public bool MultiSelect => Kind == FormKind.ListBox && (Flags & 1 << 21) != 0;
}

/// <summary>
/// New values for one widget, found again by page, annotation index and name.
/// </summary>
public sealed record FormChange(int Page, int Index, string Name, string Text, bool Checked, int[] Selected)
{
    public static FormChange From(FormField field) => new(field.Page, field.Index, field.Name, field.Value, field.Checked, field.Selected);
}
