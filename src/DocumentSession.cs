/*
 * Holds the state of one open PDF: the document, its path, a dirty flag, page previews, view
 * position, scan lines, and the current text draft or image. Label and DisplayPath are computed
 * from DocumentHistory and SavedCopy, so they raise no change events of their own. After marking
 * an edit or save, or setting SavedCopy, Refresh must be called.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace PdfG;

public sealed class DocumentSession(PdfDocument document, string path) : INotifyPropertyChanged, IDisposable
{
	internal Guid RecoveryId { get; } = Guid.NewGuid();
	public PdfDocument Document { get; set; } = document;
	public string Path { get; } = System.IO.Path.GetFullPath(path);
	public SavedCopy? SavedCopy { get; set; }
	public string DisplayPath => SavedCopy?.Path ?? Path;
	public DocumentHistory History { get; } = new();
	public System.Collections.ObjectModel.ObservableCollection<PagePreview> Previews { get; } = [];
	public int Page { get; set; }
	public double Zoom { get; set; } = 1;
	public double ScrollY { get; set; }
	public double ScrollX { get; set; }
	public List<ScanLine> ScanLines { get; set; } = [];
	public bool ScanMode { get; set; }
	public TextDraft? Draft { get; set; }
	public ImageItem? SelectedImage { get; set; }
	public string Status { get; set; } = "Click text to edit it, or add a signature.";
	/// <summary>
	/// For example, an edited session whose SavedCopy path is "out/a.pdf" shows "● a.pdf". Without
	/// a SavedCopy, it uses the name from Path.
	/// </summary>
	public string Label => (History.IsDirty ? "● " : "") + System.IO.Path.GetFileName(DisplayPath);
	public event PropertyChangedEventHandler? PropertyChanged;
	public void Refresh()
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Label)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayPath)));
	}
	public void Dispose() => Document.Dispose();
}

public sealed record SavedCopy(string Path);

public sealed class DocumentHistory
{
	public bool IsDirty { get; private set; }
	public void MarkEdited() => IsDirty = true;
	public void MarkSaved() => IsDirty = false;
}

/// <summary>
/// The line endings in Replacement are turned from CRLF into LF. It is then compared with the
/// item's text, or the line's text when Item is null, plus a newline and NextLine's text if there
/// is one. When Fallback is true, the draft always counts as changed.
/// </summary>
public sealed record TextDraft(TextItem Item, ScanLine Line, string Replacement, bool Fit, bool Fallback, TextItem? NextLine = null)
{
	// Tracks whether this draft represents a real edit.
	public bool Changed => Fallback || Replacement.Replace("\r\n", "\n") != (Item?.Text ?? Line?.Text) + (NextLine is null ? "" : "\n" + NextLine.Text);
}
