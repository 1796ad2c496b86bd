/*
 * Builds the final ZUGFeRD/XRechnung PDF. The ZUGFeRD library first embeds the invoice as CII XML
 * into the given base PDF. PdfSharp then reopens the result and rewrites the factur-x XMP metadata
 * to conformance level XRECHNUNG, version 3p0. The document is saved to a new stream, returned at
 * position 0, which the caller owns.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using s2industries.ZUGFeRD;
using s2industries.ZUGFeRD.PDF;

namespace ERechnungMain;

public class ZugferdPdf
{
    internal static MemoryStream CreateZUGFeRDpdf(InvoiceDescriptor rechnung, int mandantenID, Stream streamBasePdf)
    {
        using MemoryStream pdfStream = new();
        InvoicePdfProcessor.SaveToPdf(pdfStream, ZUGFeRDVersion.Version23, Profile.XRechnung, ZUGFeRDFormats.CII, streamBasePdf, rechnung);
        pdfStream.Position = 0;

        using PdfDocument documentZUGFeRD = PdfReader.Open(pdfStream);
        // Stops PdfSharp from generating its own XMP on save, so the edited metadata stream is the
        // one kept.
        documentZUGFeRD.Options.ManualXmpGeneration = true;
        PdfDictionary metadataZUGFeRD = documentZUGFeRD.Internals.Catalog.Elements.GetDictionary("/Metadata");

        using (MemoryStream metadataStreamZUGFeRD = new(metadataZUGFeRD.Stream.UnfilteredValue))
        {
            XDocument xmlDocZUGFeRD = XDocument.Load(metadataStreamZUGFeRD, LoadOptions.PreserveWhitespace);
            XNamespace namespaceZUGFeRD = "urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#";
            xmlDocZUGFeRD.Descendants(namespaceZUGFeRD + "ConformanceLevel").Single().Value = "XRECHNUNG";
            xmlDocZUGFeRD.Descendants(namespaceZUGFeRD + "Version").Single().Value = "3p0";
            // The new bytes are written uncompressed, so the old filter entries must go or readers
            // would try to decode them.
            metadataZUGFeRD.Elements.Remove("/Filter");
            metadataZUGFeRD.Elements.Remove("/DecodeParms");
            metadataZUGFeRD.Stream.Value = Encoding.UTF8.GetBytes(xmlDocZUGFeRD.ToString(SaveOptions.DisableFormatting));

            MemoryStream outputStreamZUGFeRD = new();
            documentZUGFeRD.Save(outputStreamZUGFeRD, false);
            outputStreamZUGFeRD.Position = 0;
            return outputStreamZUGFeRD;
        }
    }
}
