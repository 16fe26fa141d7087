using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static PdfG.NativePdf;

namespace PdfG;

/// <summary>
/// An open PDF in pdfium, with its form-fill environment. pdfium is not thread-safe, so every
/// native call of every document runs under one lock.
/// </summary>
public sealed class PdfDocument : IDisposable
{
    static readonly object Gate = new();
    // pdfium reads the file's bytes while the document is open, so they stay pinned until Dispose.
    readonly GCHandle data;
    readonly nint handle, form, formInfo;
    // The form-fill info struct holds this delegate's pointer, so the delegate lives as long as the
    // document.
    readonly FormGetPage getPage;
    // Pages stay loaded, with the form layer on them, until Dispose.
    readonly Dictionary<int, nint> pages = [];
    static bool initialized;
    bool disposed;

    public PdfDocument(byte[] data, string? password)
    {
        Password = password;
        lock (Gate)
        {
            if (!initialized) FPDF_InitLibrary();
            initialized = true;
            this.data = GCHandle.Alloc(data, GCHandleType.Pinned);
            handle = FPDF_LoadMemDocument64(this.data.AddrOfPinnedObject(), (nuint)data.Length, password);
            if (handle == 0)
            {
                uint error = FPDF_GetLastError();
                this.data.Free();
                // FPDF_ERR_PASSWORD (4) asks the caller for a password; the rest cannot be opened.
                throw error switch
                {
                    4 => new UnauthorizedAccessException(password is null ? "This PDF needs a password." : "The password is not correct."),
                    5 => new IOException("This PDF uses a security handler that is not supported."),
                    _ => new IOException("The file is not a readable PDF.")
                };
            }
            getPage = (_, _, index) => index >= 0 && index < FPDF_GetPageCount(handle) ? Load(index) : 0;
            formInfo = Marshal.AllocHGlobal(Marshal.SizeOf<FormInfo>());
            Marshal.StructureToPtr(new FormInfo { Version = 1, GetPage = Marshal.GetFunctionPointerForDelegate(getPage) }, formInfo, false);
            form = FPDFDOC_InitFormFillEnvironment(handle, formInfo);
            uint permissions = FPDF_GetDocPermissions(handle);
            bool Allows(uint bits) => (permissions & bits) != 0;
            // Page sizes in points become display units (96 per inch); pdfium has swapped them for a
            // page turned by a quarter.
            var pageInfo = Enumerable.Range(0, FPDF_GetPageCount(handle))
                .Select(i => new PageInfo(new Size(FPDF_GetPageWidthF(Page(i)) * 96 / 72, FPDF_GetPageHeightF(Page(i)) * 96 / 72)))
                .ToArray();
            // Permission bits: 3 print, 4 modify, 5 copy, 6 annotate, 9 fill forms, 10 extract,
            // 12 high-quality print.
            Info = new DocumentInfo(pageInfo, FPDF_GetSignatureCount(handle) > 0, Allows(0x8), Allows(0x10 | 0x200),
                Allows(0x4), Allows(0x800) ? 300 : 150, FPDF_GetFormType(handle), Allows(0x100 | 0x20), Allows(0x20), Allows(0x10));
        }
    }

    internal DocumentInfo Info { get; }
    public string? Password { get; }
    public int Count => Info.Pages.Length;

    /// <summary>
    /// Throws the reason when the document's signature or permissions forbid changing it.
    /// </summary>
    public void RequireEditable()
    {
        if (Info.IsSigned) throw new InvalidOperationException("This PDF is digitally signed. Changing it would break the signature.");
        if (!Info.CanEdit) throw new InvalidOperationException("The permissions of this PDF do not allow changes.");
    }

    public Size PageSize(int page) => Info.Pages[page].Size;

    /// <summary>
    /// The page's /Rotate, in quarter turns clockwise.
    /// </summary>
    public int Rotation(int page)
    {
        lock (Gate) return FPDFPage_GetRotation(Page(page));
    }

    public Rect PageBounds(int page, Rect display) => Rect.Transform(display, ToPage(page));

    public Rect DisplayBounds(int page, Rect bounds)
    {
        var matrix = ToPage(page);
        matrix.Invert();
        return Rect.Transform(bounds, matrix);
    }

    /// <summary>
    /// Display space to page space, as pdfium maps the page drawn at its display size. The device
    /// is a thousand times larger, so its whole-number coordinates lose nothing.
    /// </summary>
    System.Windows.Media.Matrix ToPage(int page)
    {
        var size = PageSize(page);
        int width = (int)Math.Round(size.Width * 1000), height = (int)Math.Round(size.Height * 1000);
        lock (Gate)
        {
            nint p = Page(page);
            FPDF_DeviceToPage(p, 0, 0, width, height, 0, 0, 0, out double x, out double y);
            FPDF_DeviceToPage(p, 0, 0, width, height, 0, width, 0, out double rightX, out double rightY);
            FPDF_DeviceToPage(p, 0, 0, width, height, 0, 0, height, out double downX, out double downY);
            return new((rightX - x) * 1000 / width, (rightY - y) * 1000 / width, (downX - x) * 1000 / height, (downY - y) * 1000 / height, x, y);
        }
    }

    /// <summary>
    /// Draws the page at scale times its display size on white, with its annotations and form
    /// fields.
    /// </summary>
    public BitmapSource Render(int page, double scale)
    {
        var size = PageSize(page);
        var (width, height) = RenderDimensions(new Size(size.Width * scale, size.Height * scale));
        lock (Gate)
        {
            nint p = Page(page), bitmap = FPDFBitmap_Create(width, height, 0);
            if (bitmap == 0) throw new InsufficientMemoryException("There is not enough memory to draw this page.");
            try
            {
                const int Annotations = 0x01;
                FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);
                FPDF_RenderPageBitmap(bitmap, p, 0, 0, width, height, 0, Annotations);
                FPDF_FFLDraw(form, bitmap, p, 0, 0, width, height, 0, Annotations);
                int stride = FPDFBitmap_GetStride(bitmap);
                var image = BitmapSource.Create(width, height, 96 * scale, 96 * scale, PixelFormats.Bgr32, null, FPDFBitmap_GetBuffer(bitmap), stride * height, stride);
                image.Freeze();
                return image;
            }
            finally { FPDFBitmap_Destroy(bitmap); }
        }
    }

    /// <summary>
    /// The pixel size of a render of this size. Four bytes a pixel must fit one worker frame, so
    /// every render can go to the OCR worker.
    /// </summary>
    public static (int Width, int Height) RenderDimensions(Size size)
    {
        double width = Math.Round(size.Width), height = Math.Round(size.Height);
        if (!(width >= 1 && height >= 1 && width * height * 4 <= WorkerProtocol.MaxBytes))
            throw new InvalidOperationException("This page is too large to draw at this size.");
        return ((int)width, (int)height);
    }

    public List<FormField> FormFields(int page)
    {
        lock (Gate)
        {
            nint p = Page(page);
            var fields = new List<FormField>();
            for (int index = 0, count = FPDFPage_GetAnnotCount(p); index < count; index++)
            {
                nint annot = FPDFPage_GetAnnot(p, index);
                try
                {
                    // Annotations that are not form widgets give -1 and are skipped; the index stays
                    // the annotation's place in /Annots.
                    int type = FPDFAnnot_GetFormFieldType(form, annot);
                    if (type < 0) continue;
                    FPDFAnnot_GetRect(annot, out var rect);
                    var options = Enumerable.Range(0, Math.Max(0, FPDFAnnot_GetOptionCount(form, annot))).ToArray();
                    string name = Read((b, l) => FPDFAnnot_GetFormFieldName(form, annot, b, l));
                    string alternate = Read((b, l) => FPDFAnnot_GetFormFieldAlternateName(form, annot, b, l));
                    fields.Add(new FormField(page, index, name,
                        alternate.Length > 0 ? alternate : name.Length > 0 ? name : "Unnamed field",
                        Enum.IsDefined((FormKind)type) ? (FormKind)type : FormKind.Unknown,
                        new Rect(new Point(rect.Left, rect.Bottom), new Point(rect.Right, rect.Top)),
                        Read((b, l) => FPDFAnnot_GetFormFieldValue(form, annot, b, l)),
                        FPDFAnnot_IsChecked(form, annot) != 0,
                        Read((b, l) => FPDFAnnot_GetFormFieldExportValue(form, annot, b, l)),
                        FPDFAnnot_GetFormFieldFlags(form, annot),
                        options.Select(o => Read((b, l) => FPDFAnnot_GetOptionLabel(form, annot, o, b, l))).ToArray(),
                        options.Where(o => FPDFAnnot_IsOptionSelected(form, annot, o) != 0).ToArray()));
                }
                finally { FPDFPage_CloseAnnot(annot); }
            }
            return fields;
        }
    }

    public List<FormField> AllFormFields() => Enumerable.Range(0, Count).SelectMany(FormFields).ToList();

    /// <summary>
    /// The page's text objects, with their bounds in page space.
    /// </summary>
    public List<TextItem> TextSelections(int page)
    {
        lock (Gate)
        {
            nint p = Page(page), textPage = FPDFText_LoadPage(p);
            try
            {
                var items = new List<TextItem>();
                for (int index = 0, count = FPDFPage_CountObjects(p); index < count; index++)
                {
                    const int TextObject = 1, Invisible = 3;
                    nint obj = FPDFPage_GetObject(p, index);
                    if (FPDFPageObj_GetType(obj) != TextObject) continue;
                    FPDFPageObj_GetBounds(obj, out float left, out float bottom, out float right, out float top);
                    FPDFTextObj_GetFontSize(obj, out float fontSize);
                    FPDFPageObj_GetMatrix(obj, out NativePdf.Matrix matrix);
                    nint font = FPDFTextObj_GetFont(obj);
                    var fontName = new byte[FPDFFont_GetBaseFontName(font, [], 0)];
                    FPDFFont_GetBaseFontName(font, fontName, (nuint)fontName.Length);
                    // Text in an embedded font can hold only the glyphs embedded, so it is not
                    // offered for editing.
                    bool embedded = FPDFFont_GetIsEmbedded(font) == 1;
                    items.Add(new TextItem(index, Read((b, l) => FPDFTextObj_GetText(obj, textPage, b, l)),
                        new Rect(new Point(left, bottom), new Point(right, top)), fontSize, Encoding.UTF8.GetString(fontName).TrimEnd('\0'),
                        embedded, !embedded, matrix, FPDFTextObj_GetTextRenderMode(obj) == Invisible));
                }
                return items;
            }
            finally { FPDFText_ClosePage(textPage); }
        }
    }

    /// <summary>
    /// Writes the new values through pdfium's form filling, as typing and clicking would.
    /// </summary>
    public void ApplyFormChanges(IEnumerable<FormChange> changes)
    {
        if (!Info.CanFillForms) throw new InvalidOperationException("The permissions of this PDF do not allow filling its form.");
        lock (Gate)
        {
            foreach (var change in changes)
            {
                nint page = Page(change.Page), annot = FPDFPage_GetAnnot(page, change.Index);
                try
                {
                    if (annot == 0 || Read((b, l) => FPDFAnnot_GetFormFieldName(form, annot, b, l)) != change.Name)
                        throw new InvalidOperationException("The form has changed. Open it again.");
                    var kind = (FormKind)FPDFAnnot_GetFormFieldType(form, annot);
                    FORM_SetFocusedAnnot(form, annot);
                    if (kind is FormKind.CheckBox or FormKind.RadioButton)
                    {
                        // The space bar toggles the focused box or button.
                        if ((FPDFAnnot_IsChecked(form, annot) != 0) != change.Checked) FORM_OnChar(form, page, ' ', 0);
                    }
                    else if (kind == FormKind.ListBox || kind == FormKind.ComboBox && change.Selected.Length > 0)
                    {
                        // Clears before it selects, so a single-choice list ends on the chosen option.
                        foreach (int option in Enumerable.Range(0, FPDFAnnot_GetOptionCount(form, annot)).OrderBy(change.Selected.Contains))
                            FORM_SetIndexSelected(form, page, option, change.Selected.Contains(option) ? 1 : 0);
                    }
                    else if (kind == FormKind.ComboBox)
                    {
                        // pdfium takes an editable drop-down's text from keys only: Delete clears the
                        // selected text, then the new text is typed.
                        FORM_SelectAllText(form, page);
                        FORM_OnKeyDown(form, page, 0x2E, 0);
                        foreach (char c in change.Text) FORM_OnChar(form, page, c, 0);
                    }
                    else
                    {
                        FORM_SelectAllText(form, page);
                        FORM_ReplaceSelection(form, page, change.Text);
                    }
                    FORM_ForceToKillFocus(form);
                }
                finally { if (annot != 0) FPDFPage_CloseAnnot(annot); }
            }
        }
    }

    /// <summary>
    /// Puts the image into the page's content over a rectangle in display space, upright as shown.
    /// </summary>
    public void InsertImage(int page, BitmapSource image, Rect display)
    {
        RequireEditable();
        var pixels = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        int width = pixels.PixelWidth, height = pixels.PixelHeight;
        // The image's unit square starts at its bottom-left corner; its sides go right and up.
        var toPage = ToPage(page);
        Point origin = toPage.Transform(display.BottomLeft), right = toPage.Transform(display.BottomRight), up = toPage.Transform(display.TopLeft);
        var matrix = new NativePdf.Matrix
        {
            A = (float)(right.X - origin.X), B = (float)(right.Y - origin.Y),
            C = (float)(up.X - origin.X), D = (float)(up.Y - origin.Y), E = (float)origin.X, F = (float)origin.Y
        };
        lock (Gate)
        {
            nint p = Page(page), bitmap = FPDFBitmap_Create(width, height, 1);
            if (bitmap == 0) throw new InsufficientMemoryException("There is not enough memory for this image.");
            try
            {
                int stride = FPDFBitmap_GetStride(bitmap);
                pixels.CopyPixels(Int32Rect.Empty, FPDFBitmap_GetBuffer(bitmap), stride * height, stride);
                nint obj = FPDFPageObj_NewImageObj(handle);
                if (FPDFImageObj_SetBitmap(0, 0, obj, bitmap) == 0 || FPDFPageObj_SetMatrix(obj, ref matrix) == 0)
                {
                    FPDFPageObj_Destroy(obj);
                    throw new IOException("The image could not be placed on the page.");
                }
                FPDFPage_InsertObject(p, obj);
                if (FPDFPage_GenerateContent(p) == 0) throw new IOException("The page could not be updated.");
            }
            finally { FPDFBitmap_Destroy(bitmap); }
        }
    }

    /// <summary>
    /// A new PDF of the given zero-based pages, in the given order.
    /// </summary>
    public byte[] ExtractPages(int[] pages)
    {
        lock (Gate)
        {
            nint target = FPDF_CreateNewDocument();
            try
            {
                if (FPDF_ImportPagesByIndex(target, handle, pages, (uint)pages.Length, 0) == 0)
                    throw new IOException("The pages could not be copied.");
                return Save(target);
            }
            finally { FPDF_CloseDocument(target); }
        }
    }

    /// <summary>
    /// A signed PDF is saved as an update after its original bytes (FPDF_INCREMENTAL), so the bytes
    /// its signatures cover stay as they were.
    /// </summary>
    public byte[] Bytes()
    {
        lock (Gate) return Save(handle, Info.IsSigned ? 1u : 0);
    }

    static byte[] Save(nint document, uint flags = 0)
    {
        var output = new MemoryStream();
        WriteBlock write = (_, data, size) =>
        {
            var chunk = new byte[size];
            Marshal.Copy(data, chunk, 0, (int)size);
            output.Write(chunk);
            return 1;
        };
        var writer = new Writer { Version = 1, WriteBlock = Marshal.GetFunctionPointerForDelegate(write) };
        bool saved = FPDF_SaveAsCopy(document, ref writer, flags) != 0;
        GC.KeepAlive(write);
        if (!saved) throw new IOException("The PDF could not be saved.");
        return output.ToArray();
    }

    /// <summary>
    /// Reads one of pdfium's UTF-16 strings; the first call gives its length in bytes, terminator
    /// included.
    /// </summary>
    static string Read(Func<byte[], uint, uint> read)
    {
        uint length = read([], 0);
        if (length <= 2) return "";
        var buffer = new byte[length];
        read(buffer, length);
        return Encoding.Unicode.GetString(buffer, 0, (int)length - 2);
    }

    nint Page(int index)
    {
        nint page = Load(index);
        return page != 0 ? page : throw new IOException($"Page {index + 1} could not be read.");
    }

    nint Load(int index)
    {
        if (!pages.TryGetValue(index, out nint page) && (page = FPDF_LoadPage(handle, index)) != 0)
        {
            FORM_OnAfterLoadPage(page, form);
            pages[index] = page;
        }
        return page;
    }

    public void Dispose()
    {
        lock (Gate)
        {
            if (disposed) return;
            disposed = true;
            foreach (nint page in pages.Values)
            {
                FORM_OnBeforeClosePage(page, form);
                FPDF_ClosePage(page);
            }
            FPDFDOC_ExitFormFillEnvironment(form);
            FPDF_CloseDocument(handle);
            Marshal.FreeHGlobal(formInfo);
            data.Free();
        }
    }
}
