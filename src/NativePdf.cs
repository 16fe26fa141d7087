/*
 * Declares the managed entry points into the native pdfium library, along with the structs and
 * callback delegates that cross that boundary. Every import uses the C calling convention and the
 * same library name, so all of them resolve from one native module. The calls work together
 * through opaque handles passed as nint. A document handle from a load or create call yields page
 * handles, and a page yields text pages, page objects, annotations and bitmaps. Each handle the
 * library allocates goes back through its matching close or destroy import. The form-fill calls
 * need the environment handle built from a FormInfo block.
 */
using System.Runtime.InteropServices;

namespace PdfG;

public static class NativePdf
{
    /// <summary>
    /// Library name shared by every import below, so changing it repoints all bindings at once.
    /// </summary>
    const string D = "pdfium.dll";

    /// <summary>
    /// Creates a free-standing rectangle path in page units. The caller owns it until
    /// FPDFPage_InsertObject or InsertObjectAtIndex hands it to a page. Until FPDFPath_SetDrawMode
    /// is called, the rectangle may render neither filled nor stroked.
    /// </summary>
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDFPageObj_CreateNewRect(float x, float y, float width, float height);
    /// <summary>
    /// fillMode is 0 for none, 1 for alternate (even-odd) and 2 for winding, and stroke is a C
    /// boolean. The int result is nonzero on success.
    /// </summary>
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFPath_SetDrawMode(nint path, int fillMode, int stroke);
    /// <summary>
    /// Like the other buffer getters here, this returns the byte length needed, including the
    /// terminator. Call it once with a null buffer and zero length to learn the size, then again
    /// with a buffer of that size.
    /// </summary>
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern nuint FPDFFont_GetBaseFontName(nint font, byte[] buffer, nuint length);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFFont_GetFlags(nint font);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFFont_GetWeight(nint font);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFText_GetLooseCharBox(nint page, int index, out FormRect rect);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFPage_InsertObjectAtIndex(nint page, nint obj, nuint index);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFText_CountChars(nint page);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint FPDFText_GetUnicode(nint page, int index);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDFText_GetTextObject(nint page, int index);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDF_InitLibrary();
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDF_LoadMemDocument64(nint data, nuint size, [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint FPDF_GetLastError();
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint FPDF_GetDocPermissions(nint doc);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDF_GetSignatureCount(nint doc);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDF_CloseDocument(nint doc);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDF_GetPageCount(nint doc);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDF_LoadPage(nint doc, int page);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDF_ClosePage(nint page);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern float FPDF_GetPageWidthF(nint page);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern float FPDF_GetPageHeightF(nint page);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDF_DeviceToPage(nint page, int startX, int startY, int width, int height, int rotate, int x, int y, out double pageX, out double pageY);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDFBitmap_Create(int width, int height, int alpha);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDFBitmap_FillRect(nint bitmap, int x, int y, int width, int height, uint color);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDFBitmap_GetBuffer(nint bitmap);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFBitmap_GetStride(nint bitmap);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDFBitmap_Destroy(nint bitmap);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDF_RenderPageBitmap(nint bitmap, nint page, int startX, int startY, int width, int height, int rotate, int flags);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFPage_CountObjects(nint page);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDFPage_GetObject(nint page, int index);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFPageObj_GetType(nint obj);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFPath_CountSegments(nint path);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDFPath_GetPathSegment(nint path, int index);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFPathSegment_GetPoint(nint segment, out float x, out float y);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFPathSegment_GetType(nint segment);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFPathSegment_GetClose(nint segment);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFPageObj_CountMarks(nint obj);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDFPageObj_GetMark(nint obj, uint index);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDFPageObj_AddMark(nint obj, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFPageObjMark_GetName(nint mark, byte[] buffer, uint length, out uint required);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFPageObj_GetBounds(nint obj, out float left, out float bottom, out float right, out float top);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFPageObj_GetMatrix(nint obj, out Matrix matrix);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFPageObj_SetMatrix(nint obj, ref Matrix matrix);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFPageObj_GetFillColor(nint obj, out uint r, out uint g, out uint b, out uint a);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFPageObj_SetFillColor(nint obj, uint r, uint g, uint b, uint a);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDFText_LoadPage(nint page);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDFFont_Close(nint font);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDFText_ClosePage(nint textPage);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint FPDFTextObj_GetText(nint obj, nint textPage, byte[] buffer, uint length);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFTextObj_GetFontSize(nint obj, out float size);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDFTextObj_GetFont(nint obj);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern nuint FPDFFont_GetFamilyName(nint font, byte[] buffer, nuint length);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFFont_GetIsEmbedded(nint font);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFText_SetText(nint obj, [MarshalAs(UnmanagedType.LPWStr)] string text);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDFText_LoadFont(nint doc, byte[] data, uint size, int type, int cid);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDFPageObj_CreateTextObj(nint doc, nint font, float size);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFTextObj_SetTextRenderMode(nint obj, int mode);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFTextObj_GetTextRenderMode(nint obj);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFPage_InsertObject(nint page, nint obj);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFPage_RemoveObject(nint page, nint obj);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDFPageObj_Destroy(nint obj);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFPage_GenerateContent(nint page);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDF_SaveAsCopy(nint doc, ref Writer writer, uint flags);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDFPage_Delete(nint doc, int index);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDF_ImportPagesByIndex(nint dest, nint source, int[]? pages, uint length, int index);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDF_CreateNewDocument();
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDFPage_New(nint doc, int index, double width, double height);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDFPage_SetRotation(nint page, int rotation);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFPage_GetRotation(nint page);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDFPageObj_NewImageObj(nint doc);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFImageObj_SetBitmap(nint pages, int count, nint image, nint bitmap);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFPage_GetAnnotCount(nint page);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDFText_FindStart(nint textPage, [MarshalAs(UnmanagedType.LPWStr)] string query, uint flags, int startIndex);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFText_FindNext(nint search);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFText_GetSchResultIndex(nint search);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFText_GetSchCount(nint search);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDFText_FindClose(nint search);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFText_CountRects(nint textPage, int startIndex, int count);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFText_GetRect(nint textPage, int rectIndex, out double left, out double top, out double right, out double bottom);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDF_PageToDevice(nint page, int startX, int startY, int sizeX, int sizeY, int rotate, double pageX, double pageY, out int deviceX, out int deviceY);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDF_GetFormType(nint doc);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDFDOC_InitFormFillEnvironment(nint doc, nint info);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDFDOC_ExitFormFillEnvironment(nint form);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FORM_OnAfterLoadPage(nint page, nint form);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FORM_OnBeforeClosePage(nint page, nint form);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDF_FFLDraw(nint form, nint bitmap, nint page, int x, int y, int width, int height, int rotation, int flags);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDFPage_GetAnnot(nint page, int index);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDFPage_CloseAnnot(nint annot);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFAnnot_GetSubtype(nint annot);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFAnnot_GetFlags(nint annot);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFAnnot_GetRect(nint annot, out FormRect rect);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFAnnot_GetFormFieldType(nint form, nint annot);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFAnnot_GetFormFieldFlags(nint form, nint annot);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint FPDFAnnot_GetFormFieldName(nint form, nint annot, byte[] buffer, uint length);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint FPDFAnnot_GetFormFieldAlternateName(nint form, nint annot, byte[] buffer, uint length);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint FPDFAnnot_GetFormFieldValue(nint form, nint annot, byte[] buffer, uint length);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint FPDFAnnot_GetFormFieldExportValue(nint form, nint annot, byte[] buffer, uint length);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFAnnot_GetOptionCount(nint form, nint annot);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint FPDFAnnot_GetOptionLabel(nint form, nint annot, int index, byte[] buffer, uint length);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFAnnot_IsOptionSelected(nint form, nint annot, int index);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFAnnot_IsChecked(nint form, nint annot);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FORM_SetFocusedAnnot(nint form, nint annot);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FORM_SelectAllText(nint form, nint page);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FORM_ReplaceSelection(nint form, nint page, [MarshalAs(UnmanagedType.LPWStr)] string text);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FORM_ForceToKillFocus(nint form);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FORM_OnChar(nint form, nint page, int character, int modifiers);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FORM_OnKeyDown(nint form, nint page, int key, int modifiers);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FORM_SetIndexSelected(nint form, nint page, int index, int selected);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDFPage_CreateAnnot(nint page, int subtype);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFPage_RemoveAnnot(nint page, int index);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFAnnot_SetRect(nint annot, ref FormRect rect);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFAnnot_SetColor(nint annot, int type, uint r, uint g, uint b, uint a);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFAnnot_AppendAttachmentPoints(nint annot, ref Quad points);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFAnnot_SetStringValue(nint annot, [MarshalAs(UnmanagedType.LPStr)] string key, [MarshalAs(UnmanagedType.LPWStr)] string value);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint FPDFAnnot_GetStringValue(nint annot, [MarshalAs(UnmanagedType.LPStr)] string key, byte[] buffer, uint length);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFAnnot_SetFlags(nint annot, int flags);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern double FPDFText_GetFontSize(nint page, int index);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint FPDFText_GetFontInfo(nint page, int index, byte[] buffer, uint length, out int flags);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFText_GetFontWeight(nint page, int index);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFText_GetFillColor(nint page, int index, out uint r, out uint g, out uint b, out uint a);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDFImageObj_GetRenderedBitmap(nint doc, nint page, nint obj);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFBitmap_GetWidth(nint bitmap);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFBitmap_GetHeight(nint bitmap);
    /// <summary>
    /// Returns a format code that tells the caller how many bytes each pixel occupies before
    /// reading the buffer.
    /// </summary>
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFBitmap_GetFormat(nint bitmap);

    [StructLayout(LayoutKind.Sequential)]
    public struct Matrix { public float A, B, C, D, E, F; }
    [StructLayout(LayoutKind.Sequential)]
    public struct FormRect { public float Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)]
    public struct Quad { public float X1, Y1, X2, Y2, X3, Y3, X4, Y4; }
    /// <summary>
    /// Version precedes the WriteBlock function pointer, matching the native writer layout. The
    /// self argument of WriteBlock receives this struct's address.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Writer { public int Version; public nint WriteBlock; }

    /// <summary>
    /// Return nonzero to report that the chunk was written. Returning zero makes the save fail.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int WriteBlock(nint self, nint data, uint size);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FormInvalidate(nint self, nint page, double left, double top, double right, double bottom);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FormCursor(nint self, int value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate nint FormGetPage(nint self, nint document, int index);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FormTimer(nint self, int elapsed, nint callback);

    /// <summary>
    /// Field order must match the native form-fill layout exactly, because the library reads it by
    /// offset. Unused callbacks stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FormInfo
    {
        /// <summary>
        /// This layout ends at JsPlatform, the layout of version 1, so Version must say 1 or the
        /// library would read beyond the struct.
        /// </summary>
        public int Version;
        public nint Release;
        public nint Invalidate;
        public nint OutputSelectedRect;
        public nint SetCursor;
        public nint SetTimer;
        public nint KillTimer;
        public nint GetLocalTime;
        public nint OnChange;
        public nint GetPage;
        public nint GetCurrentPage;
        public nint GetRotation;
        public nint ExecuteNamedAction;
        public nint SetTextFieldFocus;
        public nint DoUriAction;
        public nint DoGoToAction;
        /// <summary>
        /// A zero pointer here leaves JavaScript actions without a platform to run on.
        /// </summary>
        public nint JsPlatform;
    }
}
