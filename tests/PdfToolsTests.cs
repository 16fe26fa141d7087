/*
 * Tests PdfTools against the real qpdf program, which must be on the PATH. OnePage writes a
 * minimal one-page PDF as text, recording each object's offset for its cross-reference table;
 * Objects opens bytes through PdfTools, checks qpdf found one page and returns the object map. The
 * tests cover an update round trip, a file qpdf only warns about, input that is no PDF and an
 * encrypted file.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace PdfG.Tests;

public class PdfToolsTests
{
    // A one-page PDF with a correct cross-reference table.
    static byte[] OnePage(bool damaged = false)
    {
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] >>",
        ];
        var pdf = new StringBuilder("%PDF-1.7\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            // The text is all ASCII, so a character offset in the builder equals the byte offset
            // in the file.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        // One entry per object plus the free entry for object 0, so the count is objects.Length +
        // 1, here 4.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        // A damaged file points every object at the wrong place, so qpdf rebuilds the table and warns.
        foreach (int offset in offsets) pdf.Append($"{(damaged ? offset + 3 : offset):D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    static async Task<JsonObject> Objects(byte[] pdf, string? password = null)
    {
        using var tools = new PdfTools(pdf, password);
        var json = await tools.ReadObjects(CancellationToken.None);
        Assert.Single(json["pages"]!.AsArray());
        // Element 0 of "qpdf" is the header with maxobjectid; element 1 maps keys such as "obj:1 0
        // R" to objects.
        return json["qpdf"]![1]!.AsObject();
    }

    [Fact]
    public async Task Update_WritesTheGivenObjectsIntoANewFile()
    {
        using var tools = new PdfTools(OnePage(), null);
        var json = await tools.ReadObjects(CancellationToken.None);
        Assert.Equal(3, json["qpdf"]![0]!["maxobjectid"]!.GetValue<int>());
        // The clone is needed because a JsonNode that already has a parent cannot be added to the
        // new command object.
        var catalog = json["qpdf"]![1]!["obj:1 0 R"]!["value"]!.DeepClone();
        catalog["/PageMode"] = "/UseThumbs";
        var commands = new JsonObject
        {
            ["qpdf"] = new JsonArray(new JsonObject { ["jsonversion"] = 2 }, new JsonObject { ["obj:1 0 R"] = new JsonObject { ["value"] = catalog } })
        };

        var updated = await Objects(await tools.Update(commands, CancellationToken.None));

        Assert.Equal("/UseThumbs", updated["obj:1 0 R"]!["value"]!["/PageMode"]!.GetValue<string>());
        // The page tree, which the commands leave out, still points at the same page object.
        Assert.Equal("3 0 R", updated["obj:2 0 R"]!["value"]!["/Kids"]![0]!.GetValue<string>());
    }

    [Fact]
    public async Task ReadObjects_AcceptsAFileQpdfOnlyWarnsAbout()
        => Assert.Equal("/Page", (await Objects(OnePage(damaged: true)))["obj:3 0 R"]!["value"]!["/Type"]!.GetValue<string>());

    [Fact]
    public async Task ReadObjects_RefusesWhatIsNotAPdf()
    {
        using var tools = new PdfTools(Encoding.ASCII.GetBytes("not a PDF at all"), null);
        await Assert.ThrowsAsync<IOException>(() => tools.ReadObjects(CancellationToken.None));
    }

    [Fact]
    public async Task ReadObjects_OpensAnEncryptedFileOnlyWithItsPassword()
    {
        string folder = Directory.CreateTempSubdirectory().FullName, plain = Path.Combine(folder, "plain.pdf"), locked = Path.Combine(folder, "locked.pdf");
        File.WriteAllBytes(plain, OnePage());
        // qpdf is run directly to make a copy with user password "secret", owner password "owner"
        // and a 256-bit key.
        using (var qpdf = Process.Start("qpdf", ["--encrypt", "secret", "owner", "256", "--", plain, locked]))
            await qpdf.WaitForExitAsync();
        var pdf = File.ReadAllBytes(locked);
        Directory.Delete(folder, true);

        Assert.Equal("/Catalog", (await Objects(pdf, "secret"))["obj:1 0 R"]!["value"]!["/Type"]!.GetValue<string>());
        // Without the password qpdf fails with an exit code other than 0 or 3, which Run turns
        // into an IOException.
        await Assert.ThrowsAsync<IOException>(() => Objects(pdf));
    }
}
