/*
 * Opens PDF bytes in import mode and reads them back for assertions. Text walks each page's
 * content stream and collects string operands. EingebetteteDateien walks the catalog's
 * embedded-file name array. Xmp parses the catalog's metadata stream.
 */
using System.Text;
using System.Xml.Linq;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.Advanced;
using PdfSharpCore.Pdf.Content;
using PdfSharpCore.Pdf.Content.Objects;
using PdfSharpCore.Pdf.IO;

namespace ERechnungTests;

/// <summary>
/// Reads back what a stored PDF holds: its text, its embedded files and its XMP metadata.
/// </summary>
internal sealed class PdfLeser
{
    private readonly PdfDocument document;

    public PdfLeser(byte[] pdf) => document = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);

    /// <summary>
    /// Pages are joined with line breaks, and every string run becomes its own line. A phrase split
    /// across two runs therefore does not match as one substring.
    /// </summary>
    public string Text => string.Join("\n", document.Pages.Cast<PdfPage>().SelectMany(p => Zeichenketten(ContentReader.ReadContent(p))));

    public Dictionary<string, byte[]> EingebetteteDateien()
    {
        // Any missing dictionary along the path gives null, and then the result is an empty
        // dictionary. Only a flat Names array is read; Kids nodes are not followed.
        PdfArray namen = document.Internals.Catalog.Elements.GetDictionary("/Names")?.Elements.GetDictionary("/EmbeddedFiles")?.Elements.GetArray("/Names");
        Dictionary<string, byte[]> dateien = new();
        // The array alternates names and file specifications. The i + 1 bound skips a trailing
        // name that has no partner.
        for (int i = 0; namen != null && i + 1 < namen.Elements.Count; i += 2)
        {
            PdfDictionary angabe = (PdfDictionary)((PdfReference)namen.Elements[i + 1]).Value;
            // UnfilteredValue is the decoded stream content. If a name repeats, the later entry
            // overwrites the earlier one.
            dateien[namen.Elements.GetString(i)] = angabe.Elements.GetDictionary("/EF").Elements.GetDictionary("/F").Stream.UnfilteredValue;
        }
        return dateien;
    }

    public XDocument Xmp => XDocument.Parse(Encoding.UTF8.GetString(document.Internals.Catalog.Elements.GetDictionary("/Metadata").Stream.UnfilteredValue));

    /// <summary>
    /// Recurses through sequences and operator operands and keeps only string literals; numbers,
    /// names and other objects yield nothing.
    /// </summary>
    private static IEnumerable<string> Zeichenketten(CObject objekt) => objekt switch
    {
        CString text => new[] { text.Value },
        CSequence folge => Enumerable.Range(0, folge.Count).SelectMany(i => Zeichenketten(folge[i])),
        COperator op => Zeichenketten(op.Operands),
        _ => Enumerable.Empty<string>()
    };
}
