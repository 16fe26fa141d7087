using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;

namespace PdfG;

/// <summary>
/// Runs the qpdf program on a copy of a PDF kept in a private temporary folder. The password
/// goes to qpdf in a file, never on its command line.
/// </summary>
public sealed class PdfTools : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("pdfg-").FullName;
    readonly string input;
    readonly string? passwordFile;

    public PdfTools(byte[] bytes, string? password)
    {
        input = Path.Combine(folder, "input.pdf");
        File.WriteAllBytes(input, bytes);
        if (password is null) return;
        passwordFile = Path.Combine(folder, "password");
        File.WriteAllText(passwordFile, password);
    }

    /// <summary>
    /// The file's objects and trailer ("qpdf") and its pages ("pages") as qpdf's JSON version 2.
    /// </summary>
    public async Task<JsonNode> ReadObjects(CancellationToken token)
        => JsonNode.Parse(await Run(token, "--json=2", "--json-key=qpdf", "--json-key=pages", input).ConfigureAwait(false))!;

    /// <summary>
    /// Writes the objects in the commands over the file's and returns the new file.
    /// </summary>
    public async Task<byte[]> Update(JsonNode commands, CancellationToken token)
    {
        string update = Path.Combine(folder, "update.json"), output = Path.Combine(folder, "output.pdf");
        await File.WriteAllTextAsync(update, commands.ToJsonString(), token).ConfigureAwait(false);
        await Run(token, "--update-from-json=" + update, input, output).ConfigureAwait(false);
        return await File.ReadAllBytesAsync(output, token).ConfigureAwait(false);
    }

    async Task<string> Run(CancellationToken token, params string[] arguments)
    {
        var start = new ProcessStartInfo("qpdf") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        if (passwordFile is not null) start.ArgumentList.Add("--password-file=" + passwordFile);
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        Process process;
        try { process = Process.Start(start)!; }
        catch (System.ComponentModel.Win32Exception ex) { throw new IOException("qpdf could not be started. Install qpdf and put it on the PATH.", ex); }
        using (process)
        {
            try
            {
                var output = process.StandardOutput.ReadToEndAsync(token);
                var errors = process.StandardError.ReadToEndAsync(token);
                await process.WaitForExitAsync(token).ConfigureAwait(false);
                // Exit code 3 means qpdf only warned, and its output is good.
                if (process.ExitCode is not (0 or 3))
                    throw new IOException("qpdf could not process the PDF: " + (await errors.ConfigureAwait(false)).Trim());
                return await output.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                if (!process.HasExited) process.Kill(true);
                throw;
            }
        }
    }

    public void Dispose() => Directory.Delete(folder, true);
}
