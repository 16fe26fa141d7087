/*
 * Immutable records describing a page's text lines and pictures, each with its bounding rectangle.
 */
namespace PdfG;

using System.Windows;


public record WordLine(WordRun[] Runs, Rect Bounds);

public record WordPicture(int Index, Rect Bounds);

public record WordPage(
	WordLine[] Lines,
	WordPicture[] Pictures);
