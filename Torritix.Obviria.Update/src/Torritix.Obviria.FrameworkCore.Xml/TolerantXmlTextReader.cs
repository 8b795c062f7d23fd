using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using Torritix.Obviria.Logger;

namespace Torritix.Obviria.FrameworkCore.Xml
{
    /// <summary>
    /// Reads XML nodes from the plain stream and, in step with it, validates the XML stream against
    /// a schema. Validation problems (a missing schema, an invalid node) are logged as warnings and
    /// never stop the reading; only XML that cannot be read at all throws.
    /// </summary>
    public class TolerantXmlTextReader : XmlTextReader
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(TolerantXmlTextReader));

        private XmlReader _validatingReader;

        public TolerantXmlTextReader(Stream xmlStream, Stream plainStream, string xsdFilePathName)
            : base(plainStream)
        {
            try
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.ValidationType = ValidationType.Schema;
                settings.Schemas.Add(null, xsdFilePathName);
                settings.ValidationEventHandler += (sender, e) => _Logger.Warn(string.Format("Schema validation: {0}", e.Message));
                _validatingReader = XmlReader.Create(xmlStream, settings);
            }
            catch (Exception e)
            {
                _Logger.Warn(string.Format("The XML is read without validation: {0}", e.Message));
            }
        }

        public override bool Read()
        {
            if (_validatingReader != null)
            {
                try
                {
                    _validatingReader.Read();
                }
                catch (Exception e)
                {
                    _Logger.Warn(string.Format("Validation stopped: {0}", e.Message));
                    _validatingReader.Dispose();
                    _validatingReader = null;
                }
            }

            return base.Read();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _validatingReader != null)
            {
                _validatingReader.Dispose();
                _validatingReader = null;
            }
            base.Dispose(disposing);
        }
    }
}
