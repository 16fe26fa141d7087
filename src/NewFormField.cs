namespace PdfG;

using System.Windows;


public enum NewFieldKind { Text, Multiline, CheckBox, Dropdown }

// A form field drawn by the user on a page. Options holds the choices for
// choice fields.
public record NewFormField(
	int Page,
	string Name,
	NewFieldKind Kind,
	Rect Bounds,
	bool Required = false,
	string[]? Options = null);
