// Stand-in for the PDFsharp-extended build (not served here): the members ZugferdPdf calls,
// handed on to PdfSharpCore, which keeps a document's own /Metadata on save.
using Core = PdfSharpCore.Pdf;

namespace PdfSharp.Pdf
{
    public sealed class PdfDocument : IDisposable
    {
        private readonly Core.PdfDocument document;

        internal PdfDocument(Core.PdfDocument document)
        {
            this.document = document;
            Internals = new PdfInternals(new PdfDictionary(document.Internals.Catalog));
        }

        public PdfDocumentOptions Options { get; } = new PdfDocumentOptions();
        public PdfInternals Internals { get; }

        public void Save(Stream stream, bool closeStream) => document.Save(stream, closeStream);
        public void Dispose() => document.Dispose();
    }

    public sealed class PdfDocumentOptions
    {
        // PdfSharpCore writes no XMP of its own, so there is nothing to switch off.
        public bool ManualXmpGeneration { get; set; }
    }

    public sealed class PdfInternals
    {
        internal PdfInternals(PdfDictionary catalog) => Catalog = catalog;
        public PdfDictionary Catalog { get; }
    }

    public sealed class PdfDictionary
    {
        private readonly Core.PdfDictionary dictionary;

        internal PdfDictionary(Core.PdfDictionary dictionary)
        {
            this.dictionary = dictionary;
            Elements = new DictionaryElements(dictionary);
        }

        public DictionaryElements Elements { get; }
        /// <summary>
        /// Wraps even a missing stream, so for a dictionary without one this gives a wrapper whose
        /// members throw NullReferenceException, unlike PDFsharp, where Stream is null in that
        /// case.
        /// </summary>
        public PdfStream Stream => new PdfStream(dictionary.Stream);

        public sealed class DictionaryElements
        {
            private readonly Core.PdfDictionary dictionary;
            internal DictionaryElements(Core.PdfDictionary dictionary) => this.dictionary = dictionary;

            public PdfDictionary GetDictionary(string key) =>
                dictionary.Elements.GetDictionary(key) is Core.PdfDictionary d ? new PdfDictionary(d) : null;

            public bool Remove(string key) => dictionary.Elements.Remove(key);
        }

        public sealed class PdfStream
        {
            private readonly Core.PdfDictionary.PdfStream stream;
            internal PdfStream(Core.PdfDictionary.PdfStream stream) => this.stream = stream;

            public byte[] UnfilteredValue => stream.UnfilteredValue;
            public byte[] Value { get => stream.Value; set => stream.Value = value; }
        }
    }
}

namespace PdfSharp.Pdf.IO
{
    public static class PdfReader
    {
        public static PdfDocument Open(Stream stream) =>
            new PdfDocument(PdfSharpCore.Pdf.IO.PdfReader.Open(stream, PdfSharpCore.Pdf.IO.PdfDocumentOpenMode.Modify));
    }
}
