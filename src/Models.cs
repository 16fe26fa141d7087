using System.Windows;

namespace PdfG;

/// <summary>
/// A text element extracted from the PDF content stream. Transform is the combined text matrix.
/// </summary>
public record TextItem(int Index, string Text, Rect Bounds, float FontSize,
    string FontName, bool Embedded, bool Editable, NativePdf.Matrix Transform,
    bool Invisible = false, int[]? Indices = null);

/// <summary>
/// A recognised line of text from a scanned page, with its confidence.
/// </summary>
public record ScanLine(string Text, Rect Bounds, float Confidence);

/// <summary>
/// A single search hit within a page's extracted text.
/// </summary>
public record SearchHit(int Page, int Start, int Length,
    IReadOnlyList<Rect> Bounds);

/// <summary>
/// An embedded image item with its page-space bounds.
/// </summary>
public record ImageItem(int Index, Rect Bounds, bool IsSignature);

/// <summary>
/// A reviewer note placed on a page.
/// </summary>
public record ReviewNote(int Index, string Id, int Kind, string Text, Rect Bounds, bool Locked);

/// <summary>
/// A run of text sharing one font, size, weight, slant and colour.
/// </summary>
public record WordRun(string Text, string Font, double Size, bool Bold, bool Italic, string Colour);
