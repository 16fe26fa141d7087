using System.Diagnostics;
using System.IO;
using System.Windows;

namespace PdfG;

/// <summary>
/// One command to the worker; Width, Height and Size describe the pixels sent with "ocr".
/// </summary>
internal sealed record WorkerRequest(string Command)
{
    public int Width { get; init; }
    public int Height { get; init; }
    public Size Size { get; init; }
}

/// <summary>
/// The program's side of the worker: one worker process, this same executable started with the
/// worker argument, that runs the native OCR away from the window.
/// </summary>
internal static class WorkerClient
{
    static readonly object Gate = new();
    static Process? worker;

    /// <summary>
    /// Runs func with the worker to itself, starting a worker when there is none or the last one
    /// died.
    /// </summary>
    public static T Use<T>(Func<T> func)
    {
        lock (Gate)
        {
            if (worker is null || worker.HasExited)
            {
                worker?.Dispose();
                worker = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, WorkerHost.Argument)
                {
                    RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true
                })!;
            }
            return func();
        }
    }

    /// <summary>
    /// Sends one request and waits for its reply; an error in the worker is thrown here.
    /// </summary>
    public static WorkerPacket<WorkerReply> Call(WorkerRequest request, byte[]? bytes = null)
    {
        var process = worker!;
        WorkerPacket<WorkerReply> reply;
        try
        {
            WorkerProtocol.WriteAsync(process.StandardInput.BaseStream, request, bytes ?? [], CancellationToken.None).GetAwaiter().GetResult();
            reply = WorkerProtocol.ReadAsync<WorkerReply>(process.StandardOutput.BaseStream, CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            // A worker that crashed or broke the protocol is ended, so the next Use starts anew.
            if (!process.HasExited) process.Kill();
            process.Dispose();
            worker = null;
            throw new IOException("The text recognition worker stopped. Try again.", ex);
        }
        // A missing engine stays a missing library; any other failure is an I/O error of the worker.
        if (reply.Message.Error is { } error)
            throw reply.Message.ErrorType == nameof(DllNotFoundException) ? new DllNotFoundException(error) : new IOException(error);
        return reply;
    }
}

/// <summary>
/// The worker's side: answers requests from standard input on standard output until the input
/// ends.
/// </summary>
internal static class WorkerHost
{
    internal const string Argument = "--worker";

    internal static bool IsWorker { get; } = Environment.GetCommandLineArgs().Skip(1).SequenceEqual([Argument]);

    internal static void CheckPixels(byte[] pixels, int width, int height, int bytesPerPixel)
    {
        PdfDocument.RenderDimensions(new Size(width, height));
        if (bytesPerPixel < 1 || pixels.Length != (long)width * height * bytesPerPixel)
            throw new InvalidDataException("The image does not match its size.");
    }

    internal static int Run()
    {
        using Stream input = Console.OpenStandardInput(), output = Console.OpenStandardOutput();
        while (true)
        {
            WorkerPacket<WorkerRequest> packet;
            try { packet = WorkerProtocol.ReadAsync<WorkerRequest>(input, CancellationToken.None).GetAwaiter().GetResult(); }
            catch (EndOfStreamException) { return 0; }
            var request = packet.Message;
            WorkerReply reply;
            try
            {
                reply = request.Command switch
                {
                    "ocr-version" => WorkerReply.From(NativeOcr.Version),
                    "ocr" => WorkerReply.From(OcrEngine.RecognizePixels(packet.Bytes, request.Width, request.Height, request.Size)),
                    _ => throw new InvalidOperationException($"The worker does not know the command \"{request.Command}\".")
                };
            }
            catch (Exception ex)
            {
                reply = WorkerReply.From<string?>(null) with { Error = ex.Message, ErrorType = ex.GetType().Name };
            }
            WorkerProtocol.WriteAsync(output, reply, [], CancellationToken.None).GetAwaiter().GetResult();
        }
    }
}
