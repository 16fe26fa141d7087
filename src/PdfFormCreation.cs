/*
 * Adds new form fields to a PDF and removes fields it added earlier, by editing the document's
 * object graph as qpdf JSON. Both methods read the objects through PdfTools.ReadObjects and follow
 * "N G R" reference strings with a local Nav. They change the parsed dictionaries and arrays in
 * place, then record each changed indirect object in a patch with a local Set, working up from the
 * changed node to the catalog. The patch is applied through PdfTools.Update, and the resulting
 * bytes are reopened and checked before being returned to the caller as a new PDF.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows;

namespace PdfG;

public static class PdfFormCreation
{
  /// <summary>
  /// Returns new PDF bytes without the given widget, after removing its reference from both the
  /// page's /Annots and the AcroForm /Fields array.
  /// </summary>
  public static async Task<byte[]> RemoveCreated(PdfDocument source, FormField field, CancellationToken token = default)
  {
    source.RequireEditable();
    var selected = source.FormFields(field.Page).SingleOrDefault(f => f.Index == field.Index);
    // The caller's FormField must still match the live field at that annotation index in every
    // property, so a stale selection cannot remove a different field.
    if (selected == null || selected.Name != field.Name || selected.Kind != field.Kind || selected.Bounds != field.Bounds || selected.Value != field.Value || selected.Checked != field.Checked)
      throw new InvalidOperationException("Select this field again before removing it.");

    using var tool = new PdfTools(source.Bytes(), source.Password);
    var json = await tool.ReadObjects(token).ConfigureAwait(false);
    // Element 1 maps keys such as "obj:12 0 R" to wrappers whose "value" holds the object, plus a
    // "trailer" entry.
    var objects = json["qpdf"]![1]!.AsObject();
    var patch = new JsonObject();
    // A string ending in " R" is an indirect reference and resolves to that object's value; any
    // other node is already a direct object and is returned as is.
    JsonNode? Nav(JsonNode? node)
    {
      if (node is JsonValue v && v.TryGetValue(out string? id) && id!.EndsWith(" R", StringComparison.Ordinal))
        return objects["obj:" + id]!["value"];
      return node;
    }
    // Only a node that is the top-level value of an indirect object gets a patch entry, cloned at
    // call time; a nested direct container is written through its enclosing object, which is why
    // callers also Set every parent.
    void Set(JsonNode? node)
    {
      foreach (var entry in objects)
        if (ReferenceEquals(entry.Value?["value"], node))
        {
          patch[entry.Key] = new JsonObject { ["value"] = node!.DeepClone() };
          return;
        }
    }
    var root = Nav(objects["trailer"]!["value"]!["/Root"])!.AsObject();
    var acro = Nav(root["/AcroForm"])!.AsObject();
    var fields = Nav(acro["/Fields"])!.AsArray();
    var page = Nav(json["pages"]![field.Page]!["object"])!.AsObject();
    var annots = Nav(page["/Annots"])!.AsArray();
    if (field.Index < 0 || field.Index >= annots.Count)
      throw new InvalidOperationException("The field selection changed.");
    // The reference string is kept so the same widget can be found in /Fields, where it appears as
    // an identical "N G R" string.
    string? reference = annots[field.Index]?.GetValue<string>();
    var child = Nav(annots[field.Index])!.AsObject();
    int fieldPosition = fields.ToList().FindIndex(n => n is JsonValue v && v.TryGetValue(out string? id) && id == reference);
    // Only a top-level widget that carries the /PDFGCreated marker, has its own "u:" name and is
    // listed in /Fields may be removed. qpdf gives a name with many accented letters, such as
    // "Größe", as "b:" bytes instead; that name was read by pdfium above. Other form structures
    // are left untouched.
    string? own = child["/T"]?.GetValue<string>();
    // Because && binds tighter than ||, a name that differs from field.Name is rejected only when
    // it is also not a "b:" name.
    if (child["/PDFGCreated"]?.GetValue<bool>() != true || own != "u:" + field.Name && own?.StartsWith("b:", StringComparison.Ordinal) != true || child["/Kids"] != null || fieldPosition < 0)
      throw new InvalidOperationException("Removal is available for fields created by PDF-G. Existing form structures are preserved.");

    annots.RemoveAt(field.Index);
    fields.RemoveAt(fieldPosition);
    // All mutations are done before any Set, so each clone already holds both removals.
    Set(annots); Set(page); Set(fields); Set(acro); Set(root);
    var commands = new JsonObject
    {
      ["qpdf"] = new JsonArray(new JsonObject { ["jsonversion"] = 2 }, patch)
    };
    byte[] data = await tool.Update(commands, token).ConfigureAwait(false);
    using var doc = new PdfDocument(data, source.Password);
    // The rebuilt document must have the same page count, exactly one field fewer and no field
    // left with the removed name.
    if (doc.Count != source.Count || doc.AllFormFields().Count != source.AllFormFields().Count - 1 || doc.AllFormFields().Any(f => f.Name == field.Name))
      throw new IOException("Field removal failed validation.");
    return data;
  }

  /// <summary>
  /// Returns new PDF bytes with each addition written as a merged field and widget, after
  /// validating every request up front so nothing is written on bad input.
  /// </summary>
  public static async Task<byte[]> Create(PdfDocument source, IReadOnlyList<NewFormField> additions, CancellationToken token = default)
  {
    source.RequireEditable();
    if (additions.Count < 1 || additions.Count > 100) throw new InvalidOperationException("Add between 1 and 100 fields at a time.");
    // Adding each new name to this set also rejects duplicates within the additions themselves.
    var existing = source.AllFormFields().Select(f => f.Name).ToHashSet(StringComparer.Ordinal);
    foreach (var f in additions)
    {
      if (string.IsNullOrWhiteSpace(f.Name) || f.Name.Length > 100 || f.Name.Any(char.IsControl) || f.Name.Contains('.') || !existing.Add(f.Name)) throw new InvalidOperationException("Give every field a unique name (up to 100 characters, without dots).");
      // Fields smaller than 6 points on either side, or reaching outside the page rectangle given
      // by PageBounds, are refused.
      if (!Enum.IsDefined(f.Kind) || f.Page < 0 || f.Page >= source.Count || f.Bounds.Width < 6 || f.Bounds.Height < 6 || !source.PageBounds(f.Page, new Rect(source.PageSize(f.Page))).Contains(f.Bounds)) throw new InvalidOperationException("Draw each field completely inside the page.");
      // Distinct uses ordinal string equality here, so "A" and "a" count as different choices.
      if (f.Kind == NewFieldKind.Dropdown && (f.Options == null || f.Options.Length < 1 || f.Options.Length > 100 || f.Options.Any(s => string.IsNullOrWhiteSpace(s) || s.Length > 200 || s.Any(char.IsControl)) || f.Options.Distinct().Count() != f.Options.Length)) throw new InvalidOperationException("Enter 1–100 different dropdown choices, one per line.");
    }
    using var tool = new PdfTools(source.Bytes(), source.Password);
    var json = await tool.ReadObjects(token).ConfigureAwait(false);
    var trailer = json["qpdf"]![0]!.DeepClone();
    var objects = json["qpdf"]![1]!.AsObject();
    var patch = new JsonObject();
    // New objects are numbered from the highest existing id upward, so with maxobjectid 40 the
    // first one gets "41 0 R".
    int next = trailer["maxobjectid"]!.GetValue<int>();
    JsonNode? Nav(JsonNode? node)
    {
      if (node is JsonValue v && v.TryGetValue(out string? id) && id!.EndsWith(" R", StringComparison.Ordinal))
      {
        var target = objects["obj:" + id]?["value"];
        if (target == null) throw new IOException("Unsupported PDF object structure.");
        return target;
      }
      return node;
    }
    // The object goes only into the patch, not into objects, so Set never matches it; it must be
    // complete before it is passed in.
    string New(JsonObject obj)
    {
      string id = (++next) + " 0 R";
      patch["obj:" + id] = obj;
      return id;
    }
    string NewValue(JsonNode value) => New(new JsonObject { ["value"] = value });
    void Set(JsonNode? node)
    {
      foreach (var entry in objects)
        if (ReferenceEquals(entry.Value?["value"], node))
        {
          patch[entry.Key] = new JsonObject { ["value"] = node!.DeepClone() };
          return;
        }
    }
    var root = Nav(objects["trailer"]!["value"]!["/Root"])!.AsObject();
    JsonObject form;
    // A newly made /AcroForm is a direct dictionary inside the catalog and reaches the output when
    // root is Set.
    if (root["/AcroForm"] == null)
    {
      form = new JsonObject { ["/Fields"] = new JsonArray() };
      root["/AcroForm"] = form;
    }
    else form = Nav(root["/AcroForm"])!.AsObject();
    // Existing XFA forms are refused rather than edited.
    if (form["/XFA"] != null) throw new InvalidOperationException("XFA forms cannot be redesigned in this version.");
    if (form["/Fields"] == null) form["/Fields"] = new JsonArray();
    var fields = Nav(form["/Fields"])!.AsArray();
    if (form["/DR"] == null) form["/DR"] = new JsonObject();
    var dr = Nav(form["/DR"])!.AsObject();
    if (dr["/Font"] == null) dr["/Font"] = new JsonObject();
    var fonts = Nav(dr["/Font"])!.AsObject();
    // Up to three decimals in invariant culture, so 12.34567 becomes "12.346" and 5 becomes "5".
    static string N(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);
    // A random suffix keeps the resource name from colliding with fonts already in /DR.
    string font = "/PDFG" + Guid.NewGuid().ToString("N")[..8];
    fonts[font] = NewValue(new JsonObject { ["/Type"] = "/Font", ["/Subtype"] = "/Type1", ["/BaseFont"] = "/Helvetica", ["/Encoding"] = "/WinAnsiEncoding" });
    // Builds an indirect form XObject with bounding box 0 0 w h; its content commands are sent
    // base64 encoded as the stream's data.
    string Appearance(double w, double h, string commands) => New(new JsonObject
    {
      ["stream"] = new JsonObject
      {
        ["dict"] = new JsonObject { ["/Type"] = "/XObject", ["/Subtype"] = "/Form", ["/BBox"] = new JsonArray(0, 0, w, h), ["/Resources"] = new JsonObject() },
        ["data"] = Convert.ToBase64String(Encoding.ASCII.GetBytes(commands))
      }
    });
    foreach (var add in additions)
    {
      string pageId = json["pages"]![add.Page]!["object"]!.GetValue<string>();
      var page = Nav(JsonValue.Create(pageId))!.AsObject();
      if (page["/Annots"] == null) page["/Annots"] = new JsonArray();
      var annots = Nav(page["/Annots"])!.AsArray();
      double w = add.Bounds.Width, h = add.Bounds.Height;
      // The half-point inset keeps the 0.7-point stroke inside the box: for w 100 and h 20 the
      // rectangle runs from 0.5 to 99.5 and 0.5 to 19.5.
      string outline = $"q 0.45 G 0.7 w 0.5 0.5 {N(w - 1)} {N(h - 1)} re S Q";
      // /F 4 is the Print flag. In /Ff, 2 marks Required, 1 << 12 Multiline and 1 << 17 Combo, so
      // a required dropdown gets 131074.
      var obj = new JsonObject
      {
        ["/Type"] = "/Annot", ["/Subtype"] = "/Widget",
        ["/FT"] = add.Kind == NewFieldKind.CheckBox ? "/Btn" : add.Kind == NewFieldKind.Dropdown ? "/Ch" : "/Tx",
        ["/T"] = "u:" + add.Name, ["/TU"] = "u:" + add.Name, ["/P"] = pageId,
        // Written through N: a JSON number such as -6.1E-05 (an edge of the page) would reach the
        // PDF in exponent form, which PDF does not read as a number.
        ["/Rect"] = JsonNode.Parse($"[{N(add.Bounds.Left)}, {N(add.Bounds.Top)}, {N(add.Bounds.Right)}, {N(add.Bounds.Bottom)}]"),
        ["/F"] = 4,
        ["/Ff"] = (add.Required ? 2 : 0) | (add.Kind == NewFieldKind.Multiline ? 1 << 12 : add.Kind == NewFieldKind.Dropdown ? 1 << 17 : 0),
        ["/DA"] = "u:" + font + " 12 Tf 0 g",
        ["/BS"] = new JsonObject { ["/W"] = 1, ["/S"] = "/S" },
        // /R turns the field's content with the page, so its text reads upright as the page is shown.
        ["/MK"] = new JsonObject { ["/BC"] = new JsonArray(0.45, 0.45, 0.45), ["/R"] = source.Rotation(add.Page) * 90 },
        ["/PDFGCreated"] = true
      };
      // A check box starts in its Off state and has two appearances; /Yes adds an X drawn between
      // points 2 points in from each corner.
      if (add.Kind == NewFieldKind.CheckBox)
      {
        obj["/V"] = "/Off"; obj["/AS"] = "/Off";
        obj["/AP"] = new JsonObject { ["/N"] = new JsonObject
        {
          ["/Off"] = Appearance(w, h, outline),
          ["/Yes"] = Appearance(w, h, outline + $" q 0 G 1.5 w 2 2 m {N(w - 2)} {N(h - 2)} l 2 {N(h - 2)} m {N(w - 2)} 2 l S Q")
        }};
      }
      else
      {
        // Text and dropdown fields start with an empty Unicode string value.
        obj["/V"] = "u:";
        obj["/AP"] = new JsonObject { ["/N"] = Appearance(w, h, outline) };
        if (add.Kind == NewFieldKind.Dropdown)
          obj["/Opt"] = new JsonArray(add.Options!.Select(s => JsonValue.Create("u:" + s)).ToArray());
      }
      // One indirect object serves as both field and annotation, so the same reference goes into
      // /Fields and the page's /Annots.
      string widget = NewValue(obj);
      fields.Add(widget); annots.Add(widget);
      // When several additions share a page, each Set overwrites that page's patch entry with a
      // newer clone, so the last one holds all of them.
      Set(annots); Set(page);
    }
    // Fonts, resources, fields, form and catalog are saved once, after the loop, so their clones
    // include every addition.
    Set(fonts); Set(dr); Set(fields); Set(form); Set(root);
    var commands = new JsonObject
    {
      ["qpdf"] = new JsonArray(new JsonObject { ["jsonversion"] = 2 }, patch)
    };
    byte[] data = await tool.Update(commands, token).ConfigureAwait(false);
    token.ThrowIfCancellationRequested();
    using var doc = new PdfDocument(data, source.Password);
    var actual = doc.AllFormFields();
    // Each addition must appear by name on its requested page in the rebuilt document, and the
    // page count must not change.
    if (doc.Count != source.Count || additions.Any(f => !actual.Any(a => a.Name == f.Name && a.Page == f.Page)))
      throw new IOException("New fields failed validation. The PDF is unchanged.");
    return data;
  }
}
