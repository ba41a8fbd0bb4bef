// Stand-in for Saxon-HE's Saxon.Api, which NuGet does not serve. Only the members that
// ZALVETIA.ValidatorUbl calls; the work is handed on to XslCompiledTransform (XSLT 1.0).
using System;
using System.IO;
using System.Xml;
using System.Xml.Xsl;

namespace Saxon.Api
{
    public class Processor
    {
        public XsltCompiler NewXsltCompiler() { return new XsltCompiler(); }

        public Serializer NewSerializer() { return new Serializer(); }
    }

    public class XsltCompiler
    {
        public XsltExecutable Compile(Uri uri)
        {
            var transform = new XslCompiledTransform();
            transform.Load(uri.AbsoluteUri, XsltSettings.TrustedXslt, new XmlUrlResolver());
            return new XsltExecutable(transform);
        }
    }

    public class XsltExecutable
    {
        private readonly XslCompiledTransform transform;

        internal XsltExecutable(XslCompiledTransform transform) { this.transform = transform; }

        public XsltTransformer Load() { return new XsltTransformer(transform); }
    }

    public class XsltTransformer
    {
        private readonly XslCompiledTransform transform;
        private Stream input;
        private Uri baseUri;

        internal XsltTransformer(XslCompiledTransform transform) { this.transform = transform; }

        public void SetInputStream(Stream input, Uri baseUri)
        {
            this.input = input;
            this.baseUri = baseUri;
        }

        public void Run(Serializer destination)
        {
            // The input is read with default XmlReaderSettings, so a DOCTYPE in it makes XmlReader
            // throw, where Saxon's parser accepts one.
            using (var reader = XmlReader.Create(input, new XmlReaderSettings(), baseUri.AbsoluteUri))
                transform.Transform(reader, null, destination.Writer);
        }
    }

    public class Serializer
    {
        internal TextWriter Writer;

        public void SetOutputWriter(TextWriter writer) { Writer = writer; }
    }
}
