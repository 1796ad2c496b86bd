// Stand-in for ZUGFeRD.PDF-csharp (not served here): embeds the invoice XML into a PDF as
// factur-x.xml and writes the factur-x XMP metadata, using PdfSharpCore.
using System.Text;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;

namespace s2industries.ZUGFeRD.PDF
{
    public static class InvoicePdfProcessor
    {
        private const string Dateiname = "factur-x.xml";

        /// <summary>
        /// The XMP packet states PDF/A-3 B and the EN 16931 conformance level whatever profile is
        /// passed, whereas the library derives the factur-x conformance level from the profile.
        /// </summary>
        public static void SaveToPdf(Stream targetStream, ZUGFeRDVersion version, Profile profile, ZUGFeRDFormats format, Stream pdfSourceStream, InvoiceDescriptor descriptor)
        {
            using MemoryStream xml = new MemoryStream();
            descriptor.Save(xml, version, profile, format);
            pdfSourceStream.Position = 0;
            using PdfDocument document = PdfReader.Open(pdfSourceStream, PdfDocumentOpenMode.Modify);

            PdfDictionary datei = Objekt(document, "/EmbeddedFile", xml.ToArray());
            datei.Elements["/Subtype"] = new PdfName("/text#2Fxml");
            PdfDictionary dateiangabe = Objekt(document, "/Filespec", null);
            dateiangabe.Elements["/F"] = new PdfString(Dateiname);
            dateiangabe.Elements["/UF"] = new PdfString(Dateiname);
            dateiangabe.Elements["/AFRelationship"] = new PdfName("/Alternative");
            PdfDictionary eingebettet = new PdfDictionary(document);
            eingebettet.Elements["/F"] = datei.Reference;
            dateiangabe.Elements["/EF"] = eingebettet;
            PdfDictionary dateien = new PdfDictionary(document);
            dateien.Elements["/Names"] = new PdfArray(document, new PdfString(Dateiname), dateiangabe.Reference);
            PdfDictionary namen = new PdfDictionary(document);
            namen.Elements["/EmbeddedFiles"] = dateien;
            document.Internals.Catalog.Elements["/Names"] = namen;
            document.Internals.Catalog.Elements["/AF"] = new PdfArray(document, dateiangabe.Reference);

            PdfDictionary metadaten = Objekt(document, "/Metadata", Encoding.UTF8.GetBytes(Xmp()));
            metadaten.Elements["/Subtype"] = new PdfName("/XML");
            document.Internals.Catalog.Elements["/Metadata"] = metadaten.Reference;
            document.Save(targetStream, false);
        }

        private static PdfDictionary Objekt(PdfDocument document, string typ, byte[] inhalt)
        {
            PdfDictionary objekt = new PdfDictionary(document);
            objekt.Elements["/Type"] = new PdfName(typ);
            if (inhalt != null)
                objekt.CreateStream(inhalt);
            document.Internals.AddObject(objekt);
            return objekt;
        }

        private static string Xmp() =>
            "<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>" +
            "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">" +
            "<rdf:Description rdf:about=\"\" xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\"><pdfaid:part>3</pdfaid:part><pdfaid:conformance>B</pdfaid:conformance></rdf:Description>" +
            "<rdf:Description rdf:about=\"\" xmlns:fx=\"urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#\">" +
            "<fx:DocumentType>INVOICE</fx:DocumentType><fx:DocumentFileName>" + Dateiname + "</fx:DocumentFileName>" +
            "<fx:Version>1.0</fx:Version><fx:ConformanceLevel>EN 16931</fx:ConformanceLevel></rdf:Description>" +
            "</rdf:RDF></x:xmpmeta><?xpacket end=\"w\"?>";
    }
}
