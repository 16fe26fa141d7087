/*
 * Turns a rendered page image into recognised text lines with page-space boxes, keeping the native
 * engine inside a separate worker process. OcrService runs on the caller's side: it converts the
 * bitmap to 8-bit grey, copies the raw bytes and sends them with the page size to the worker
 * through WorkerClient. Inside the worker, OcrEngine checks the bundled English model's hash, pins
 * the bytes and drives the NativeOcr bindings: create, init, set image, recognise, then walk the
 * results. Native handles and the pin are released in reverse order in a finally block.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PdfG;

public record PagePreview(int Index, string Label, BitmapSource Thumbnail);

/// <summary>
/// Every binding names the logical library, which the static constructor maps to a bundled DLL;
/// touching any member outside the worker makes that constructor throw, which surfaces as a
/// TypeInitializationException.
/// </summary>
internal static class NativeOcr
{
    private const string Library = "pdfg-tesseract";

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint TessVersion();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint TessBaseAPICreate();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void TessBaseAPIDelete(nint handle);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int TessBaseAPIInit2(nint handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string dataPath, [MarshalAs(UnmanagedType.LPUTF8Str)] string language, int engineMode);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void TessBaseAPISetPageSegMode(nint handle, int mode);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void TessBaseAPISetImage(nint handle, nint pixels, int width, int height, int bytesPerPixel, int stride);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void TessBaseAPISetSourceResolution(nint handle, int ppi);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int TessBaseAPIRecognize(nint handle, nint monitor);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint TessBaseAPIGetIterator(nint handle);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void TessResultIteratorDelete(nint iterator);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int TessResultIteratorNext(nint iterator, int level);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint TessResultIteratorGetUTF8Text(nint iterator, int level);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern float TessResultIteratorConfidence(nint iterator, int level);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint TessResultIteratorGetPageIterator(nint iterator);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int TessPageIteratorBoundingBox(nint iterator, int level, out int left, out int top, out int right, out int bottom);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void TessDeleteText(nint text);

    static NativeOcr()
    {
        if (!WorkerHost.IsWorker) throw new InvalidOperationException("Native OCR access is confined to the worker.");
        // Returning zero for any other library name leaves those imports to default probing;
        // dependencies of the bundled DLL are searched in its own directory and System32.
        NativeLibrary.SetDllImportResolver(typeof(NativeOcr).Assembly, static (name, assembly, _) => name != Library
            ? IntPtr.Zero
            : NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "ocr", "tesseract55.dll"), assembly,
                DllImportSearchPath.UseDllDirectoryForDependencies | DllImportSearchPath.System32));
    }

    /// <summary>
    /// A null pointer from the engine becomes "unknown" rather than null.
    /// </summary>
    public static string Version => Marshal.PtrToStringUTF8(TessVersion()) ?? "unknown";
}

internal static class OcrEngine
{
    /// <summary>
    /// The buffer holds one byte per pixel, row after row, with no padding; the rectangles returned
    /// use the page size's units with the origin at the bottom.
    /// </summary>
    internal static List<ScanLine> RecognizePixels(byte[] pixels, int width, int height, Size pageSize)
    {
        if (!WorkerHost.IsWorker) throw new InvalidOperationException("Native OCR access is confined to the worker.");
        WorkerHost.CheckPixels(pixels, width, height, 1);
        var data = Path.Combine(AppContext.BaseDirectory, "assets", "tessdata");
        // The model is hashed before any native object exists, so a mismatch throws without
        // anything needing cleanup.
        using (var stream = File.OpenRead(Path.Combine(data, "eng.traineddata")))
        {
            if (Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)) != "7D4322BD2A7749724879683FC3912CB542F19906C83BCC1A52132556427170B2")
                throw new IOException("The bundled English OCR model has changed. Repair PDF-G before using OCR.");
        }

        // Rows are packed one byte per pixel, so the stride equals the width, matching how
        // OcrService copies the pixels.
        int stride = width;
        // Pinning keeps the array's address fixed while the engine reads it during Recognize; it
        // is freed only after the native objects are deleted.
        var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        nint api = 0, it = 0;
        try
        {
            api = NativeOcr.TessBaseAPICreate();
            // A non-zero result from Init2 means failure, and the finally block still deletes the
            // created handle.
            if (api == 0 || NativeOcr.TessBaseAPIInit2(api, data, "eng", 1) != 0)
                throw new IOException("The local OCR engine could not load its English language data.");
            NativeOcr.TessBaseAPISetPageSegMode(api, 3);
            NativeOcr.TessBaseAPISetImage(api, pin.AddrOfPinnedObject(), width, height, 1, stride);
            NativeOcr.TessBaseAPISetSourceResolution(api, 200);
            if (NativeOcr.TessBaseAPIRecognize(api, 0) != 0) throw new IOException("Text recognition did not complete.");
            var lines = new List<ScanLine>();
            it = NativeOcr.TessBaseAPIGetIterator(api);
            // A null iterator yields an empty list, not an error.
            if (it == 0) return lines;
            do
            {
                var textPtr = NativeOcr.TessResultIteratorGetUTF8Text(it, 2);
                string? text;
                // The native string is released even if converting it throws.
                try { text = Marshal.PtrToStringUTF8(textPtr)?.Trim(); }
                finally { if (textPtr != 0) NativeOcr.TessDeleteText(textPtr); }
                // Blank lines and lines without a bounding box are dropped.
                if (!string.IsNullOrWhiteSpace(text) && NativeOcr.TessPageIteratorBoundingBox(
                    NativeOcr.TessResultIteratorGetPageIterator(it), 2, out int left, out int top, out int right, out int bottom) != 0)
                {
                    // With a 612×792 page and a 1224×1584 image the scale is 0.5, so a box
                    // 100,200–300,240 becomes x 50, y 792−120=672, width 100, height 20; flipping
                    // via bottom moves the origin from the top to the bottom.
                    double scaleX = pageSize.Width / width, scaleY = pageSize.Height / height;
                    lines.Add(new ScanLine(text, new Rect(left * scaleX, pageSize.Height - bottom * scaleY,
                        (right - left) * scaleX, (bottom - top) * scaleY), NativeOcr.TessResultIteratorConfidence(it, 2)));
                }
            } while (NativeOcr.TessResultIteratorNext(it, 2) != 0);
            return lines;
        }
        finally
        {
            // The iterator is deleted before the API handle that produced it.
            if (it != 0) NativeOcr.TessResultIteratorDelete(it);
            if (api != 0) NativeOcr.TessBaseAPIDelete(api);
            pin.Free();
        }
    }
}

public static class OcrService
{
    /// <summary>
    /// The version is read through the worker, so this process never loads the native library.
    /// </summary>
    internal static string Version => WorkerClient.Use(() => WorkerClient.Call(new WorkerRequest("ocr-version")).Message.Read<string>());
    public static Task<List<ScanLine>> Recognize(BitmapSource image, Size pageSize)
    {
        // Grey8 gives the one-byte-per-pixel layout the worker expects.
        var gray = new FormatConvertedBitmap(image, PixelFormats.Gray8, null, 0);
        int width = gray.PixelWidth, height = gray.PixelHeight;
        PdfDocument.RenderDimensions(new(width, height));
        // checked makes a huge image throw OverflowException instead of allocating a wrong-sized
        // buffer.
        var pixels = new byte[checked(width * height)];
        gray.CopyPixels(pixels, width, 0);
        // Task.Run moves the blocking worker round trip onto the thread pool.
        return Task.Run(() => WorkerClient.Use(() => WorkerClient.Call(new WorkerRequest("ocr")
            { Width = width, Height = height, Size = pageSize }, pixels).Message.Read<List<ScanLine>>()));
    }
}
