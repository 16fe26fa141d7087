/*
 * The main window of a PDF editor, built entirely in code. It has a toolbar of commands, a list of
 * page previews, and the shown page as an image with a transparent canvas laid over it. Open loads
 * a PdfDocument into a DocumentSession. Reload renders the previews, ShowPage renders one page,
 * and Draw puts the marks on the canvas. Every button goes through Run, which disables the window
 * while the command awaits and shows any exception in a message box. Edits that return new bytes
 * go through Continue, which replaces the document and calls Edited to mark the history and
 * redraw.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace PdfG;

public partial class MainWindow
{
    /// <summary>
    /// Started with the worker argument, the executable is the OCR worker and shows no window.
    /// </summary>
    [STAThread]
    public static int Main()
    {
        // As a worker, the process returns the worker's exit code and never creates an
        // Application.
        if (WorkerHost.IsWorker) return WorkerHost.Run();
        return new Application { ShutdownMode = ShutdownMode.OnMainWindowClose }.Run(new MainWindow());
    }

    readonly Image PageImage = new();
    // Over the page, in display units: the selection, recognised lines, a field being drawn and
    // the signature being placed.
    readonly Canvas Overlay = new() { Background = Brushes.Transparent };
    readonly ListBox PreviewList = new() { Width = 180 };
    readonly TextBlock StatusText = new() { Margin = new Thickness(8, 4, 8, 4) };
    /// <summary>
    /// The toolbar's document commands stay disabled until Open succeeds, since each of them reads
    /// the session.
    /// </summary>
    readonly StackPanel Commands = new() { Orientation = Orientation.Horizontal, IsEnabled = false };
    readonly Button ApplySignatureButton, CancelSignatureButton;
    /// <summary>
    /// session stays null until a document opens. selected is the field clicked on the shown page.
    /// drawing is true from StartDrawing until the mouse is released, and dragStart and band hold
    /// the rectangle being drawn.
    /// </summary>
    DocumentSession? session;
    FormField? selected;
    bool drawing;
    Point? dragStart;
    Rectangle? band;
    SignaturePlacement? signature;

    public MainWindow()
    {
        Title = "Open a PDF";
        Width = 1200; Height = 860;
        // Kept as fields so PlaceSignature and EndSignature can show and hide them; they are
        // collapsed while no signature is being placed.
        ApplySignatureButton = Command("Apply signature", ApplySignature);
        CancelSignatureButton = Command("Cancel signature", EndSignature);
        ApplySignatureButton.Visibility = CancelSignatureButton.Visibility = Visibility.Collapsed;
        foreach (var button in new[]
        {
            Command("Save copy…", SaveCopy), Command("Fill form…", FillForm), Command("Detect fields", DetectFields),
            Command("Draw field", StartDrawing), Command("Remove field", RemoveField), Command("Recognise text", RecognizeText),
            Command("Signature…", PlaceSignature), ApplySignatureButton, CancelSignatureButton, Command("Extract pages…", ExtractPages)
        }) Commands.Children.Add(button);
        // Offers every AppTheme value, starts on the window's current Theme, and passes a new
        // choice to Use.
        var theme = new ComboBox { ItemsSource = Enum.GetValues<AppTheme>(), SelectedItem = Theme, Width = 90 };
        theme.SelectionChanged += (_, _) => Use((AppTheme)theme.SelectedItem);
        var toolbar = new WrapPanel { Margin = new Thickness(8) };
        // Open sits outside Commands, so it is the only document action available before a file is
        // loaded.
        toolbar.Children.Add(Command("Open…", Open));
        toolbar.Children.Add(Commands);
        toolbar.Children.Add(theme);

        var thumbnail = new FrameworkElementFactory(typeof(Image));
        thumbnail.SetBinding(Image.SourceProperty, new Binding(nameof(PagePreview.Thumbnail)));
        // A render keeps the page's display size whatever its scale, so a preview is held to the
        // 150 pixels it was drawn at.
        thumbnail.SetValue(WidthProperty, 150.0);
        var label = new FrameworkElementFactory(typeof(TextBlock));
        label.SetBinding(TextBlock.TextProperty, new Binding(nameof(PagePreview.Label)));
        var preview = new FrameworkElementFactory(typeof(StackPanel));
        preview.AppendChild(thumbnail);
        preview.AppendChild(label);
        PreviewList.ItemTemplate = new DataTemplate(typeof(PagePreview)) { VisualTree = preview };
        // ShowPage sets SelectedIndex itself, which raises this event again; the page check skips
        // that case so the page is not rendered twice.
        PreviewList.SelectionChanged += (_, _) =>
        {
            if (PreviewList.SelectedItem is PagePreview page && page.Index != session!.Page) ShowPage(page.Index);
        };

        // Outside drawing mode a click selects the field under it. In drawing mode it starts a
        // band, and capturing the mouse keeps move and release events coming when the pointer
        // leaves the overlay.
        Overlay.MouseLeftButtonDown += (_, e) =>
        {
            var point = e.GetPosition(Overlay);
            if (!drawing)
            {
                Select(point);
                return;
            }
            dragStart = point;
            // The band starts with zero size at the press point; with no tooltip it is not
            // hit-testable, so it never takes the overlay's mouse events.
            band = Mark(new Rect(point, point), Brushes.OrangeRed, null);
            Overlay.CaptureMouse();
        };
        Overlay.MouseMove += (_, e) =>
        {
            // Rect(start, point) normalises its corners, so dragging up or left still gives a
            // positive size.
            if (dragStart is { } start) Place(band!, ClipToPage(new Rect(start, e.GetPosition(Overlay))));
        };
        Overlay.MouseLeftButtonUp += async (_, e) =>
        {
            // Only a release that ends a drag begun in drawing mode does anything.
            if (dragStart is not { } start) return;
            var rect = ClipToPage(new Rect(start, e.GetPosition(Overlay)));
            // Drawing state is reset before awaiting, so the window is back to normal even if the
            // dialog is cancelled or adding fails.
            dragStart = null;
            drawing = false;
            Overlay.Cursor = null;
            Overlay.ReleaseMouseCapture();
            // Going through Run shows any error. Draw afterwards clears the band, which is a
            // Rectangle, whether or not a field was added.
            await Run(() => AddField(rect));
            if (session is not null) Draw();
        };

        // Image and overlay share one grid cell, so the overlay lies exactly over the page;
        // ShowPage gives both the page's size.
        var page = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(16) };
        page.Children.Add(PageImage);
        page.Children.Add(Overlay);
        // The last child of the DockPanel fills what remains, so the page sits right of the
        // preview list, which docks left by default.
        var root = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(StatusText, Dock.Bottom);
        root.Children.Add(toolbar);
        root.Children.Add(StatusText);
        root.Children.Add(PreviewList);
        root.Children.Add(new ScrollViewer { Content = page, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        Closed += (_, _) => session?.Dispose();
    }

    /// <summary>
    /// Synchronous commands are wrapped as completed tasks so both kinds go through Run.
    /// </summary>
    Button Command(string text, Action action) => Command(text, () =>
    {
        action();
        return Task.CompletedTask;
    });

    Button Command(string text, Func<Task> action)
    {
        var button = new Button { Content = text, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(10, 4, 10, 4) };
        // Run catches every exception, so none escapes this async event handler.
        button.Click += async (_, _) => await Run(action);
        return button;
    }

    /// <summary>
    /// Runs one command; the window waits for it, and what stops it is shown to the user.
    /// </summary>
    async Task Run(Func<Task> command)
    {
        // The whole window is disabled so no other command or click can start while one awaits;
        // finally re-enables it after an error too.
        IsEnabled = false;
        try { await command(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { IsEnabled = true; }
    }

    /// <summary>
    /// With a session open, the text is also kept as the session's Status. The assignment's value
    /// is the text itself, so the status bar shows it either way.
    /// </summary>
    void Status(string text) => StatusText.Text = session is null ? text : session.Status = text;

    void Open()
    {
        var pick = new OpenFileDialog { Filter = "PDF files|*.pdf" };
        if (pick.ShowDialog(this) != true) return;
        // The file is read once, and every password attempt reuses these bytes.
        byte[] bytes = File.ReadAllBytes(pick.FileName);
        string? password = null;
        PdfDocument document;
        // Repeats until the document opens. A password failure prompts with the exception's
        // message, and Cancel returns with the current session untouched. Other exceptions go on
        // to Run.
        while (true)
        {
            try
            {
                document = new PdfDocument(bytes, password);
                break;
            }
            catch (UnauthorizedAccessException ex)
            {
                var box = new PasswordBox();
                if (!Ask("Password", Label(ex.Message), box)) return;
                password = box.Password;
            }
        }
        // The old session is torn down only once the new document has opened, so a failed or
        // cancelled open keeps the previous one.
        EndSignature();
        session?.Dispose();
        session = new DocumentSession(document, pick.FileName);
        selected = null;
        // Binding replaces the fixed title, so the window title follows the session's Label.
        SetBinding(TitleProperty, new Binding(nameof(DocumentSession.Label)) { Source = session });
        PreviewList.ItemsSource = session.Previews;
        Commands.IsEnabled = true;
        Reload();
        Status($"{document.Count} pages. Click a form field to select it.");
    }

    /// <summary>
    /// Draws the previews and the shown page again from the session's document.
    /// </summary>
    void Reload()
    {
        var doc = session!.Document;
        session.Previews.Clear();
        for (int i = 0; i < doc.Count; i++)
            session.Previews.Add(new PagePreview(i, $"Page {i + 1}", doc.Render(i, 150 / doc.PageSize(i).Width)));
        // Clamped so the shown index stays within range when the document has fewer pages than
        // before: on a 3-page document, index 4 becomes 2.
        ShowPage(Math.Min(session.Page, doc.Count - 1));
    }

    void ShowPage(int page)
    {
        // Scan lines and the selection are cleared only when the page actually changes.
        if (page != session!.Page)
        {
            // Recognised lines and the selection belong to the page they were made on.
            session.ScanLines = [];
            session.ScanMode = false;
            selected = null;
        }
        session.Page = page;
        var doc = session.Document;
        var size = doc.PageSize(page);
        // Rendered at the monitor's DPI scale, so at 150% a page 612 units wide gets 918 pixels
        // while the Image stays 612 units wide.
        PageImage.Source = doc.Render(page, VisualTreeHelper.GetDpi(this).DpiScaleX);
        // The overlay's size is the page's display size; ClipToPage and the signature sizing both
        // read it.
        PageImage.Width = Overlay.Width = size.Width;
        PageImage.Height = Overlay.Height = size.Height;
        PreviewList.SelectedIndex = page;
        Draw();
    }

    /// <summary>
    /// Puts the marks over the page: the recognised lines with their text as a tooltip, and the
    /// selected field. The marks are the overlay's rectangles; the signature stays.
    /// </summary>
    void Draw()
    {
        var doc = session!.Document;
        int page = session.Page;
        // Every Rectangle goes, including the band and the detection marks. The signature's Image
        // and Thumbs are not rectangles, so they stay. ToList lets the loop remove children while
        // it enumerates.
        foreach (var mark in Overlay.Children.OfType<Rectangle>().ToList()) Overlay.Children.Remove(mark);
        // Lines are kept in page space and converted to display units on each draw.
        if (session.ScanMode)
            foreach (var line in session.ScanLines)
                Mark(doc.DisplayBounds(page, line.Bounds), Brushes.SeaGreen, line.Text);
        if (selected?.Page == page) Mark(doc.DisplayBounds(page, selected.Bounds), Brushes.DodgerBlue, null).StrokeThickness = 2;
    }

    Rectangle Mark(Rect bounds, Brush stroke, string? tip)
    {
        // A mark with a tooltip gets a transparent fill and hit testing, so hovering anywhere
        // inside shows its text. Plain marks take no mouse input, and clicks fall through to the
        // overlay.
        var mark = new Rectangle { Stroke = stroke, StrokeThickness = 1, ToolTip = tip, IsHitTestVisible = tip is not null, Fill = tip is null ? null : Brushes.Transparent };
        Place(mark, bounds);
        Overlay.Children.Add(mark);
        return mark;
    }

    static void Place(FrameworkElement element, Rect bounds)
    {
        element.Width = bounds.Width;
        element.Height = bounds.Height;
        Canvas.SetLeft(element, bounds.X);
        Canvas.SetTop(element, bounds.Y);
    }

    /// <summary>
    /// Keeps a rectangle on the page: on a 612x792 page, a drag from (500,700) to (700,900) becomes
    /// (500,700,112,92).
    /// </summary>
    Rect ClipToPage(Rect rect) => Rect.Intersect(rect, new Rect(0, 0, Overlay.Width, Overlay.Height));

    /// <summary>
    /// The page's after-edit step: the history marks the edit, the title follows and the pages
    /// are drawn again.
    /// </summary>
    void Edited()
    {
        // The history is marked first, then the session refreshes the title, then the previews and
        // page are drawn again.
        session!.History.MarkEdited();
        session.Refresh();
        Reload();
    }

    /// <summary>
    /// The session goes on with the document that a form change returned.
    /// </summary>
    void Continue(byte[] data)
    {
        var old = session!.Document;
        // The new document is opened with the old password, so an encrypted file does not ask
        // again. selected is cleared because its record describes the old document.
        session.Document = new PdfDocument(data, old.Password);
        old.Dispose();
        selected = null;
        Edited();
    }

    void Select(Point point)
    {
        var doc = session!.Document;
        // Each field's page bounds are converted to display units to test the click. Where widgets
        // overlap, the last one in FormFields' order is chosen.
        selected = doc.FormFields(session.Page).LastOrDefault(f => doc.DisplayBounds(session.Page, f.Bounds).Contains(point));
        Status(selected is null ? "There is no form field here." : $"Selected \"{selected.DisplayName}\".");
        Draw();
    }

    void FillForm()
    {
        var doc = session!.Document;
        // Fields come from every page. The dialog opens at the selected field, and its callback
        // changes the current document in place rather than replacing it through Continue.
        var fields = doc.AllFormFields();
        if (fields.Count == 0)
        {
            Status("This PDF has no form fields.");
            return;
        }
        new FormDialog(fields, changes =>
        {
            doc.ApplyFormChanges(changes);
            Edited();
        }, selected) { Owner = this }.ShowDialog();
    }

    async Task DetectFields()
    {
        var doc = session!.Document;
        // Only the shown page is searched.
        var found = FormDetection.Detect(doc, session.Page);
        if (found.Count == 0)
        {
            Status("No empty form areas were found on this page.");
            return;
        }
        // Proposed fields are shown as orange marks, with their names as tooltips, before the user
        // is asked. Draw removes them after No, and Reload's Draw after Yes.
        foreach (var field in found) Mark(doc.DisplayBounds(field.Page, field.Bounds), Brushes.Orange, field.Name);
        if (MessageBox.Show(this, $"Add {found.Count} fields: {string.Join(", ", found.Select(f => f.Name))}?", "Detect fields", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
        {
            Draw();
            return;
        }
        Continue(await PdfFormCreation.Create(doc, found));
        Status($"{found.Count} fields added.");
    }

    void StartDrawing()
    {
        // Only the mode changes; the next press on the overlay starts the rectangle.
        drawing = true;
        Overlay.Cursor = Cursors.Cross;
        Status("Drag a rectangle on the page for the new field.");
    }

    async Task AddField(Rect display)
    {
        var name = new TextBox();
        var kind = new ComboBox { ItemsSource = Enum.GetValues<NewFieldKind>(), SelectedIndex = 0 };
        var required = new CheckBox { Content = "Required", Margin = new Thickness(0, 8, 0, 0) };
        var choices = new TextBox { AcceptsReturn = true, Height = 90, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Cancel creates nothing. Choices are used only for a dropdown, split on either line
        // ending with blank lines dropped, so "A\r\n\r\nB" gives A and B.
        if (!Ask("New field", Label("Name"), name, Label("Kind"), kind, required, Label("Drop-down choices, one per line"), choices)) return;
        var doc = session!.Document;
        var type = (NewFieldKind)kind.SelectedItem;
        // The drawn rectangle goes from display units to page space. IsChecked is nullable, so
        // only a checked box counts as required.
        var field = new NewFormField(session.Page, name.Text, type, doc.PageBounds(session.Page, display), required.IsChecked == true,
            type == NewFieldKind.Dropdown ? choices.Text.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries) : null);
        Continue(await PdfFormCreation.Create(doc, [field]));
        Status($"Field \"{field.Name}\" added.");
    }

    async Task RemoveField()
    {
        if (selected is null)
        {
            Status("Click a field on the page first.");
            return;
        }
        // The name is read first, because Continue clears selected.
        string name = selected.DisplayName;
        Continue(await PdfFormCreation.RemoveCreated(session!.Document, selected));
        Status($"Removed \"{name}\".");
    }

    async Task RecognizeText()
    {
        var doc = session!.Document;
        int page = session.Page;
        Status("Recognising text…");
        // Failures go to the status bar instead of Run's message box, and earlier scan lines are
        // kept.
        try
        {
            // About 200 dpi. The image is the page as shown, turned by its rotation, so the lines
            // come back in display units counted up from its bottom edge; each goes to page space.
            var size = doc.PageSize(page);
            // Rendered at 200/96 of display size. Each line's Y counts up from the page bottom, so
            // it is flipped to top-down: on a 792-high page, a line with Y 140 and height 20 has
            // its top at 632.
            var lines = (await OcrService.Recognize(doc.Render(page, 200 / 96.0), size)).ConvertAll(line =>
                line with { Bounds = doc.PageBounds(page, new Rect(line.Bounds.X, size.Height - line.Bounds.Bottom, line.Bounds.Width, line.Bounds.Height)) });
            // The version call goes to the worker and blocks, so it runs off the UI thread.
            string version = await Task.Run(() => OcrService.Version);
            session.ScanLines = lines;
            session.ScanMode = true;
            Draw();
            Status($"{lines.Count} lines recognised with Tesseract {version}.");
        }
        catch (Exception ex) { Status(ex.Message); }
    }

    void PlaceSignature()
    {
        var pick = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg" };
        if (pick.ShowDialog(this) != true) return;
        // OnLoad reads the whole image when it is created, so the file is not read again later.
        var image = BitmapFrame.Create(new Uri(pick.FileName), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        // At most 220 wide and half the page high, centred.
        double width = Math.Min(220, Overlay.Width / 2), height = width * image.PixelHeight / image.PixelWidth;
        // Keeps the height to half the page: on a 612x792 page, a 100x400 pixel image first gets
        // 220x880, then 99x396.
        if (height > Overlay.Height / 2) (width, height) = (width * Overlay.Height / 2 / height, Overlay.Height / 2);
        // Any earlier placement is removed before the new one is made.
        EndSignature();
        signature = new SignaturePlacement(this, image, new Rect((Overlay.Width - width) / 2, (Overlay.Height - height) / 2, width, height));
        ApplySignatureButton.Visibility = CancelSignatureButton.Visibility = Visibility.Visible;
        Status("Move the signature, resize it from its corner, then apply it.");
    }

    void ApplySignature()
    {
        // The placed rectangle is passed in overlay units, and the image goes into the current
        // document in place.
        session!.Document.InsertImage(session.Page, signature!.image, signature.current);
        EndSignature();
        Edited();
        Status("The signature is on the page.");
    }

    void EndSignature()
    {
        // Takes the picture and thumbs off the overlay, and does nothing when no placement exists.
        signature?.Remove();
        signature = null;
        ApplySignatureButton.Visibility = CancelSignatureButton.Visibility = Visibility.Collapsed;
    }

    void ExtractPages()
    {
        var doc = session!.Document;
        var pages = new TextBox();
        // The error text stays under the input between attempts, and the typed pages stay in the
        // box, because Ask returns its controls unparented.
        var error = new TextBlock { Style = (Style)FindResource("ErrorText"), TextWrapping = TextWrapping.Wrap, MaxWidth = 320 };
        int[] chosen;
        while (true)
        {
            if (!Ask("Extract pages", Label($"Pages in the order wanted, for example 1, 5-3 (1 to {doc.Count})"), pages, error)) return;
            try
            {
                // A FormatException shows its message and asks again; the count bounds the valid
                // page numbers.
                chosen = PageSelection.Parse(pages.Text, doc.Count);
                break;
            }
            catch (FormatException ex) { error.Text = ex.Message; }
        }
        // The suggested name is the document's name with " (pages)" added.
        var pick = new SaveFileDialog { Filter = "PDF files|*.pdf", FileName = Path.GetFileNameWithoutExtension(session.DisplayPath) + " (pages).pdf" };
        if (pick.ShowDialog(this) != true) return;
        // The extracted pages are written as a new file, and the open document is not changed.
        File.WriteAllBytes(pick.FileName, doc.ExtractPages(chosen));
        Status($"{chosen.Length} pages saved as {pick.FileName}.");
    }

    void SaveCopy()
    {
        var pick = new SaveFileDialog { Filter = "PDF files|*.pdf", FileName = Path.GetFileName(session!.DisplayPath) };
        if (pick.ShowDialog(this) != true) return;
        // The current document, with its edits, is written out. The history is then marked saved
        // and the session refreshed so the bound title follows.
        File.WriteAllBytes(pick.FileName, session.Document.Bytes());
        session.SavedCopy = new SavedCopy(pick.FileName);
        session.History.MarkSaved();
        session.Refresh();
        Status($"Saved a copy as {pick.FileName}.");
    }

    /// <summary>
    /// Labels wrap at 320 wide, the dialog panel's minimum width.
    /// </summary>
    static TextBlock Label(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 320, Margin = new Thickness(0, 8, 0, 4) };

    /// <summary>
    /// Shows the controls in a small dialog with OK and Cancel; true for OK. The controls are
    /// handed back free, so the caller can ask again with them.
    /// </summary>
    bool Ask(string title, params UIElement[] controls)
    {
        // IsDefault makes Enter press OK. The Cancel button's IsCancel makes Escape close with a
        // false result.
        var ok = new Button { Content = "OK", IsDefault = true, Style = (Style)FindResource("Primary") };
        var panel = new StackPanel { Margin = new Thickness(20), MinWidth = 320 };
        foreach (var control in controls) panel.Children.Add(control);
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0),
            Children = { ok, new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(14, 6, 14, 6) } }
        });
        var dialog = new ThemedWindow
        {
            Title = title, Content = panel, Owner = this, SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // Setting DialogResult closes the modal dialog.
        ok.Click += (_, _) => dialog.DialogResult = true;
        // Focus goes to the first Control; label TextBlocks are not Controls, so the first input
        // is picked.
        dialog.Loaded += (_, _) => controls.OfType<Control>().FirstOrDefault()?.Focus();
        bool answered = dialog.ShowDialog() == true;
        // A WPF element has one logical parent, so clearing the panel frees the controls to be
        // added to another dialog.
        panel.Children.Clear();
        return answered;
    }

    /// <summary>
    /// A signature image being placed over the page, with a thumb over it that moves it and one
    /// at its corner that resizes it.
    /// </summary>
    private sealed partial class SignaturePlacement
    {
        readonly MainWindow window;
        /// <summary>
        /// The image is kept for ApplySignature to insert.
        /// </summary>
        internal readonly BitmapSource image;
        readonly Image picture;
        /// <summary>
        /// The move thumb is invisible and covers the picture, which does not hit-test, so drags on
        /// the signature reach the thumb.
        /// </summary>
        readonly Thumb move = new() { Opacity = 0, Cursor = Cursors.SizeAll };
        readonly Thumb resize = new() { Width = 12, Height = 12, Cursor = Cursors.SizeNWSE };
        /// <summary>
        /// dx and dy are the offsets from the drag start. original is the rectangle at that start,
        /// and current is the latest result, which ApplySignature reads.
        /// </summary>
        double dx, dy;
        Rect original;
        internal Rect current;

        internal SignaturePlacement(MainWindow window, BitmapSource image, Rect current)
        {
            this.window = window;
            this.image = image;
            this.current = original = current;
            picture = new Image { Source = image, Stretch = Stretch.Fill, IsHitTestVisible = false };
            move.DragStarted += OnDragStarted;
            move.DragDelta += OnMoveDragDelta;
            resize.DragStarted += OnDragStarted;
            resize.DragDelta += OnResizeDragDelta;
            // Canvas draws later children on top, so the thumbs lie over the picture and the
            // corner thumb over the move thumb.
            foreach (var element in new UIElement[] { picture, move, resize }) window.Overlay.Children.Add(element);
            PlaceParts();
        }

        // Each drag starts again from the rectangle as it is now.
        void OnDragStarted(object sender, DragStartedEventArgs e)
        {
            dx = dy = 0;
            original = current;
        }

        // Puts the picture and its thumbs at the current rectangle.
        void PlaceParts()
        {
            Place(picture, current);
            Place(move, current);
            // The corner thumb is centred on the bottom-right corner: for a right edge of 300 and
            // a bottom of 200, it sits at (294,194).
            Place(resize, new Rect(current.Right - resize.Width / 2, current.Bottom - resize.Height / 2, resize.Width, resize.Height));
        }

        internal void Remove()
        {
            // Only this placement's three elements are removed, so marks on the overlay stay.
            foreach (var element in new UIElement[] { picture, move, resize }) window.Overlay.Children.Remove(element);
        }
    }
}
