using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Torritix.Obviria.FrameworkCore;
using Torritix.Obviria.FrameworkCore.Xml;
using Torritix.Obviria.Logger;

namespace Torritix.Obviria.Update
{
    /// <summary>
    /// Represents stream of transformed UTF-8 encoded bytes of activity log file
    /// </summary>
    public class ActivityLogStream : Stream
    {
        ///////////////////////////////////////////////////////////////////////
        // FIELDS /////////////////////////////////////////////////////////////

        private static readonly ILog _Logger = LogManager.GetLogger(typeof(Update));

        /// <summary>
        /// Path is kept so each read from the start state can recheck the file size on disk.
        /// </summary>
        private readonly string _ActivityLogPathName;                       // Activity log file path name
        private readonly Predicate<XElement> _LogEntryFilter;               // Log entry filter that will be used to filter out the required log entries from the activity log
        private Language _Language;                                        // Language of the activity log
        private LogFormat _LogFormat;                                       // Format of the activity log
        private PackageType _PackageType;                                   // Package type for which the activity log was generated
        private FileFormat _FileFormat;                                     // Format of the activity log file
        private GetBytesHandler _GetBytesHandler;                           // Function to call to get bytes from a string
        private int _BytesPerCharacter;                                     // Number of bytes per character
        private ProcessingState _ProcessingState;                           // Activity log processing state

        private readonly StringBuilder _XmlStringBuilder;                   // string builder for storing transformed XML data
        /// <summary>
        /// Opened separately from _PlainStream so each has its own position; the tolerant reader
        /// consumes both at once.
        /// </summary>
        private readonly FileStream _XmlStream;                             // To work with XML schema validation, the source content has to be provided as an XML stream
        /// <summary>
        /// Shares the file with FileShare.ReadWrite like _XmlStream, so the log can still be
        /// written by others while it is streamed.
        /// </summary>
        private readonly FileStream _PlainStream;                           // Since the XML to be read is not UTF-8 encoded, _PlainStream is used to read the XML characters in another encoding

        private readonly XmlReader _XmlReader;                              // Tolerant XML reader over the activity log file

        ///////////////////////////////////////////////////////////////////////
        // CONSTRUCTORS ///////////////////////////////////////////////////////

        public ActivityLogStream(string activityLogPathName, Predicate<XElement> logEntryFilter, Language language, 
                                 LogFormat logFormat = LogFormat.Info, PackageType packageType = PackageType.System)
        {
            // Validate inputs
            ValidateActivityLogStreamInputs(activityLogPathName, logEntryFilter, language, logFormat, packageType);

            // Check whether the passed in activity log stream exists
            if (!File.Exists(activityLogPathName))
            {
                // Logged before throwing so the missing path is recorded even if the caller
                // swallows the exception.
                _Logger.Error(string.Format("Activity log file not found: {0}", activityLogPathName));
                throw new FileNotFoundException("Activity log file not found", activityLogPathName);
            }

            _ActivityLogPathName = activityLogPathName;
            _LogEntryFilter      = logEntryFilter;
            _Language            = language;
            _LogFormat           = logFormat;
            _PackageType         = packageType;

            // Initialize
            InitializeEncodingInfo(FileFormat.UTF16);
            // The stream always starts at the declaration state; ReadActivityLogStream moves it
            // forward one state at a time (a log without entries skips to the end) and never goes
            // back.
            _ProcessingState  = ProcessingState.XmlDeclarationLine;
            _XmlStringBuilder = new StringBuilder();

            // Create the FileStream objects by reading from / writing to a disk file
            _XmlStream   = File.Open(activityLogPathName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);   // Used for XML validation
            // Both handles are opened before the reader is built, so a failure here leaves the
            // first handle open until the object is collected.
            _PlainStream = File.Open(activityLogPathName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);   // Used for retrieving unprocessed plain string

            // The schema is looked up in an Assets folder next to the executing assembly, not next
            // to the log file.
            string xsdFilePathName = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                                                  "Assets", "LogEntries.xsd");
            _XmlReader = new TolerantXmlTextReader(_XmlStream, _PlainStream, xsdFilePathName);
        }

        ///////////////////////////////////////////////////////////////////////
        // METHODS ////////////////////////////////////////////////////////////

        protected override void Dispose(bool disposing)
        {
            // Managed handles are released only on explicit disposal; the reader is disposed
            // before the two file streams it reads.
            if (disposing)
            {
                _XmlReader?.Dispose();
                _PlainStream?.Dispose();
                _XmlStream?.Dispose();
            }
            base.Dispose(disposing);
        }

        ///////////////////////////////////////////////////////////////////////
        // PROPERTIES /////////////////////////////////////////////////////////

        public override bool CanRead => true;

        /// <summary>
        /// Output is produced on the fly from a state machine, so there is no position to seek to
        /// and no known length.
        /// </summary>
        public override bool CanSeek => false;

        public override bool CanWrite => false;

        public override long Length
        {
            // Length cannot be known without transforming the whole log, because filtering drops
            // entries.
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override void Flush()
        {
            // Nothing is written to this read-only stream, so there is nothing to flush.
        }

        /// <summary>
        /// Returns 0 only for an empty file or once every transformed byte has been handed out.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            return ReadActivityLogStream(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        private void ValidateActivityLogStreamInputs(string activityLogPathName, Predicate<XElement> logEntryFilter, Language language, 
                                                     LogFormat logFormat, PackageType packageType)
        {
            // activityLogPathName must be valid
            if (string.IsNullOrWhiteSpace(activityLogPathName))
            {
                // Null, empty and whitespace-only paths are all rejected before touching the file
                // system.
                throw new ArgumentException("activityLogPathName");
            }

            // Only English language is supported for now
            if (language != Language.English)
            {
                // Only English logs pass; any other language fails before the file is opened.
                throw new NotSupportedException(string.Format("Language name ({0}) is not supported", language.Name));
            }

            // Only LogFormat.Info is supported for now
            if (logFormat != LogFormat.Info)
            {
                throw new NotSupportedException(string.Format("Log format ({0}) is not supported", logFormat));
            }

            // Only PackageType.System is supported for now
            if (packageType != PackageType.System)
            {
                throw new NotSupportedException(string.Format("Package type ({0}) is not supported", packageType));
            }
        }

        /// <summary>
        /// Bytes per character must match the handler: CopyToOutputBuffer sizes the copy as
        /// characters times this value.
        /// </summary>
        private void InitializeEncodingInfo(FileFormat fileFormat)
        {
            _FileFormat = fileFormat;

            if (fileFormat == FileFormat.UTF16)
            {
                _GetBytesHandler = GetBytesHandlerUTF16;
                // UTF-16 code units are always 2 bytes, so the byte count is exact for any text,
                // surrogate pairs included.
                _BytesPerCharacter = 2;
            }
            else
            {
                _GetBytesHandler = GetBytesHandlerUTF8;
                // Assumes 1 byte per character, which holds only for ASCII text; wider UTF-8
                // characters would make the byte count too small.
                _BytesPerCharacter = 1;
            }
        }

        private int GetBytesHandlerUTF8(string s, int charIndex, int charCount, byte[] bytes, int byteIndex)
        {
            return Encoding.UTF8.GetBytes(s, charIndex, charCount, bytes, byteIndex);
        }

        private int GetBytesHandlerUTF16(string s, int charIndex, int charCount, byte[] bytes, int byteIndex)
        {
            return Encoding.Unicode.GetBytes(s, charIndex, charCount, bytes, byteIndex);
        }

        /// <summary>
        /// Pulls from the internal builder first and only runs the state machine when the builder
        /// is empty or the buffer still has room.
        /// </summary>
        private int ReadActivityLogStream(byte[] buffer, int offset, int count)
        {
            _Logger.Debug(string.Format("Activity log stream read request: offset = {0}, count = {1}", offset, count));

            // Validate incoming parameters
            ValidateReadActivityLogStreamInputs(buffer, offset, count);

            // Every failure is logged and rethrown unchanged, so callers see the original
            // exception type.
            try
            {
                // Initialize transformed XML document
                if (_ProcessingState == ProcessingState.XmlDeclarationLine)
                {
                    // Verify that activity log file is not empty to start the activity log stream processing
                    if (new FileInfo(_ActivityLogPathName).Length == 0)
                    {
                        _Logger.Info(string.Format("Activity log file ('{0}') is empty", _ActivityLogPathName));

                        _Logger.Debug("Activity log stream read request: Returning count = 0");
                        // An empty file gives 0 on the first read, which callers read as end of
                        // stream; the state stays unchanged, so each later read checks the size
                        // again.
                        return 0;
                    }

                    // Move to the next non-whitespace node
                    if (!ReadToNextNonWhitespaceNode())
                    {
                        // The file is not empty but has no first node, so it cannot be well-formed
                        // XML.
                        throw new FileFormatException(string.Format("Activity log file ('{0}') contains invalid XML", _ActivityLogPathName));
                    }

                    // string builder should be empty at the beginning
                    _XmlStringBuilder.Append(GetXmlDeclarationLine());
                    // The declaration is only buffered here; the loop below copies it out together
                    // with what follows.
                    _ProcessingState = ProcessingState.LogEntriesElementStartNode;
                }

                // bufferCount counts bytes written during this call; bufferIndex is where in the
                // caller's buffer the next byte goes.
                int bufferCount = 0;
                int bufferIndex = offset;

                // Runs until the buffer is full or the end state is reached with the builder
                // drained.
                while (true)
                {
                    // Copy the contents of the internal string builder to the output buffer
                    if (_XmlStringBuilder.Length > 0 &&
                        (CopyToOutputBuffer(buffer, count, ref bufferCount, ref bufferIndex) || (_ProcessingState == ProcessingState.EndOfFile)))
                    {
                        _Logger.Debug(string.Format("Activity log stream read request: Returning count = {0}", bufferCount));
                        // Returns as soon as the buffer is full (up to an odd last byte), or at
                        // end of file with whatever was copied.
                        return bufferCount;
                    }

                    // Process and transform activity log data to produce the required plain data
                    switch (_ProcessingState)
                    {
                        case ProcessingState.EndOfFile:
                        {
                            _Logger.Debug("Activity log stream read request: Returning count = 0");
                            // Reached with the builder empty at the end state, so nothing is left
                            // to return.
                            return 0;
                        }

                        case ProcessingState.LogEntriesElementStartNode:
                        {
                            _XmlStringBuilder.Append(GetLogEntriesElementStartNode());
                            // A self-closed <LogEntries /> has no entries and no end tag.
                            _ProcessingState = _XmlReader.IsEmptyElement ? ProcessingState.EndOfFile : ProcessingState.LogEntryElements;
                            break;
                        }

                        case ProcessingState.LogEntryElements:
                        {
                            // A null return (end of entries) appends nothing; the state change
                            // made inside GetLogEntryElement drives the next step.
                            _XmlStringBuilder.Append(GetLogEntryElement());
                            break;
                        }

                        case ProcessingState.LogEntriesElementStopNode:
                        {
                            _XmlStringBuilder.Append(GetLogEntriesElementStopNode());
                            // After the closing tag only the buffered text is left to send out.
                            _ProcessingState = ProcessingState.EndOfFile;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _Logger.Error("Error while reading the activity log file", ex);
                throw;
            }
        }

        private void ValidateReadActivityLogStreamInputs(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
            {
                _Logger.Error(string.Format("Null argument: {0}", "buffer"));
                throw new ArgumentNullException("buffer");
            }

            if (offset < 0)
            {
                _Logger.Error(string.Format("Argument out of range: {0}", "offset"));
                throw new ArgumentOutOfRangeException("offset");
            }

            if (count < 0)
            {
                _Logger.Error(string.Format("Argument out of range: {0}", "count"));
                throw new ArgumentOutOfRangeException("count");
            }

            // Rejects ranges past the end of the buffer, e.g. offset 10 and count 20 with a
            // 25-byte buffer.
            if (offset + count > buffer.Length)
            {
                _Logger.Error(string.Format("Sum of {0} and {1} arguments is greater than the buffer length", "offset", "count"));
                throw new ArgumentOutOfRangeException(string.Format("Sum of {0} and {1} arguments is greater than the buffer length", "offset", "count"));
            }
        }

        /// <summary>
        /// Returns true when the caller's buffer is full; false when the whole builder fit and more
        /// can be produced.
        /// </summary>
        private bool CopyToOutputBuffer(byte[] buffer, int count, ref int bufferCount, ref int bufferIndex)
        {
            // Example: count 100, 40 bytes already written, so 60 more are wanted; 25 UTF-16
            // characters give 50, which all fit.
            int desiredNumBytes = count - bufferCount;
            int curentNumBytes  = _XmlStringBuilder.Length * _BytesPerCharacter;

            if (desiredNumBytes > curentNumBytes)
            {
                // Bytes are written starting at bufferIndex, which already includes the caller's
                // offset.
                _GetBytesHandler(_XmlStringBuilder.ToString(), 0, _XmlStringBuilder.Length, buffer, bufferIndex);

                bufferCount += curentNumBytes;
                bufferIndex += curentNumBytes;
                _XmlStringBuilder.Clear();

                return false;
            }
            else
            {
                // With an odd remainder in UTF-16, e.g. 61 bytes wanted, only 30 characters (60
                // bytes) are written.
                int numCharToCopy = desiredNumBytes / _BytesPerCharacter;
                // A surrogate pair is not split: its high half waits with the low half for the
                // next read, unless the read would then return nothing, which means the end.
                if (numCharToCopy > 0 && char.IsHighSurrogate(_XmlStringBuilder[numCharToCopy - 1]) && (numCharToCopy > 1 || bufferCount > 0))
                {
                    numCharToCopy--;
                }
                _GetBytesHandler(_XmlStringBuilder.ToString(), 0, numCharToCopy, buffer, bufferIndex);

                // Adds the bytes actually written; with UTF-16 and an odd count the last byte of
                // the buffer stays unused.
                bufferCount += numCharToCopy * _BytesPerCharacter;
                if (desiredNumBytes == curentNumBytes)
                {
                    _XmlStringBuilder.Clear();
                }
                else
                {
                    // Characters that were not copied stay at the front of the builder for the
                    // next read.
                    _XmlStringBuilder.Remove(0, numCharToCopy);
                }

                return true;
            }
        }

        // Moves to the next node in the XML source and ensures that the node is not whitespace
        private bool ReadToNextNonWhitespaceNode()
        {
            if (!_XmlReader.Read())
            {
                return false;
            }

            // Skips only one whitespace node; whitespace is not expected twice in a row.
            if (_XmlReader.NodeType == XmlNodeType.Whitespace)
            {
                if (!_XmlReader.Read())
                {
                    return false;
                }
            }

            return true;
        }

        // Gets <?xml version="1.0"?> Or <?xml version="1.0" encoding="utf-8"?>
        private string GetXmlDeclarationLine()
        {
            // The reader must be positioned on the first non-whitespace node, which has to be the
            // declaration.
            if (_XmlReader.NodeType != XmlNodeType.XmlDeclaration)
            {
                throw new FileFormatException("XML declaration line not found at the start of the activity log file");
            }

            string encoding = _XmlReader.GetAttribute("encoding");

            // Check whether the file format (based on encoding) is as expected
            CheckFileFormat(encoding);

            // Rebuilds the declaration from the reader's name and raw value, so the source
            // encoding attribute is carried through unchanged.
            return string.Format("<?{0} {1}?>", _XmlReader.Name, _XmlReader.Value);
        }

        // The activity log file should be always xml version="1.0" encoding="utf-16"
        private void CheckFileFormat(string encoding)
        {
            // The encoding must be declared explicitly so it can be compared with the format
            // chosen in the constructor.
            if (string.IsNullOrEmpty(encoding))
            {
                throw new FileFormatException("'encoding' attribute is not specified in the XML declaration line of the activity log file");
            }

            // The constructor always sets UTF-16, so the UTF-8 branch applies only if
            // InitializeEncodingInfo is called with another format.
            if (_FileFormat == FileFormat.UTF16)
            {
                if (!string.Equals(encoding, "UTF-16", StringComparison.OrdinalIgnoreCase))
                {
                    throw new FileFormatException(string.Format("'encoding' attribute value ('{0}') in the XML declaration line ", encoding) +
                                                  "of the activity log file is invalid. Expecting UTF-16");
                }
            }
            else
            {
                if (!string.Equals(encoding, "UTF-8", StringComparison.OrdinalIgnoreCase))
                {
                    throw new FileFormatException(string.Format("'encoding' attribute value ('{0}') in the XML declaration line ", encoding) +
                                                  "of the activity log file is invalid. Expecting UTF-8");
                }
            }
        }

        // The activity log file should be always <LogEntries Language="English" Date="yyyy-mm-dd" LogFormat="Info" PackageType="System"> or <LogEntries> (or <LogEntries /> with no entries)
        private string GetLogEntriesElementStartNode()
        {
            // Move to the next non-whitespace node
            ReadToNextNonWhitespaceNode();

            // Anything other than a LogEntries element right after the declaration is a format
            // error.
            if ((_XmlReader.NodeType != XmlNodeType.Element) || (_XmlReader.Name != "LogEntries"))
            {
                throw new FileFormatException("'LogEntries' start node not found where expected in the activity log file");
            }

            StringBuilder logEntriesElementBuilder = new StringBuilder(string.Format("<{0}", _XmlReader.Name));

            // Attributes are copied verbatim into double quotes; their values are not escaped
            // again.
            for (int i = 0; i < _XmlReader.AttributeCount; i++)
            {
                _XmlReader.MoveToAttribute(i);
                logEntriesElementBuilder.Append(string.Format(" {0}=\"{1}\"", _XmlReader.Name, _XmlReader.Value));
            }

            // Returns the reader to the element so the next Read continues into the child nodes,
            // not from an attribute.
            _XmlReader.MoveToElement();
            logEntriesElementBuilder.Append(_XmlReader.IsEmptyElement ? " />" : ">");

            return logEntriesElementBuilder.ToString();
        }

        /// <summary>
        /// Returns the next entry that passes the filter as markup, or null once the LogEntries end
        /// tag is reached.
        /// </summary>
        private string GetLogEntryElement()
        {
            StringBuilder logEntryElementBuilder = new StringBuilder();

            while (true)
            {
                if (!ReadToNextNonWhitespaceNode())
                {
                    throw new FileFormatException("Unexpected end of file encountered in the activity log while processing 'LogEntry' element");
                }

                // Any end tag at entry level is taken as the end of the list;
                // GetLogEntriesElementStopNode then checks its name.
                if (_XmlReader.NodeType == XmlNodeType.EndElement)
                {
                    _ProcessingState = ProcessingState.LogEntriesElementStopNode;
                    // Null tells the caller that nothing more is to be appended and the state has
                    // moved on.
                    return null;
                }

                if ((_XmlReader.NodeType != XmlNodeType.Element) || (_XmlReader.Name != "LogEntry"))
                {
                    throw new FileFormatException("'LogEntry' start node not found where expected in the activity log file");
                }

                // An empty entry is written self-closed; it has no content and no end tag to read.
                logEntryElementBuilder.Append(string.Format(_XmlReader.IsEmptyElement ? "<{0} />" : "<{0}>", _XmlReader.Name));

                // Copies only elements, text and end tags; attributes and comments inside an entry
                // are dropped.
                bool foundLogEntryEndElementNode = _XmlReader.IsEmptyElement;
                while (!foundLogEntryEndElementNode)
                {
                    if (!_XmlReader.Read())
                    {
                        throw new FileFormatException("'LogEntry' stop node not found where expected in the activity log file");
                    }

                    switch (_XmlReader.NodeType)
                    {
                        case XmlNodeType.Element:
                        {
                            // Empty child elements give no EndElement node, so they are written
                            // self-closed here.
                            if (_XmlReader.IsEmptyElement)
                            {
                                logEntryElementBuilder.Append(string.Format("<{0} />", _XmlReader.Name));
                            }
                            else
                            {
                                logEntryElementBuilder.Append(string.Format("<{0}>", _XmlReader.Name));
                            }

                            break;
                        }

                        case XmlNodeType.Text:
                        {
                            // The reader returns unescaped text, so <, >, & and quotes are escaped
                            // again to keep the output well-formed.
                            string text = System.Security.SecurityElement.Escape(_XmlReader.Value);
                            logEntryElementBuilder.Append(text);
                            break;
                        }

                        case XmlNodeType.EndElement:
                        {
                            logEntryElementBuilder.Append(string.Format("</{0}>", _XmlReader.Name));
                            // Nested child end tags are copied but do not end the entry; only the
                            // LogEntry end tag does.
                            if (_XmlReader.Name == "LogEntry")
                            {
                                foundLogEntryEndElementNode = true;
                            }
                            break;
                        }
                    }
                }

                if (_LogEntryFilter == null)
                {
                    break;
                }

                // Entries are parsed only when a filter is set, so the filter sees a full
                // XElement.
                XElement logEntryElement = XElement.Parse(logEntryElementBuilder.ToString());
                if (_LogEntryFilter(logEntryElement))
                {
                    break;
                }

                // Rejected entries are dropped and the loop reads on until one passes or the list
                // ends.
                logEntryElementBuilder.Clear();
            }

            return logEntryElementBuilder.ToString();
        }

        // The activity log file should be always </LogEntries>
        private string GetLogEntriesElementStopNode()
        {
            if ((_XmlReader.NodeType != XmlNodeType.EndElement) || (_XmlReader.Name != "LogEntries"))
            {
                throw new FileFormatException("'LogEntries' end node not found where expected in the activity log file");
            }

            return string.Format("</{0}>", _XmlReader.Name);
        }

        ///////////////////////////////////////////////////////////////////////
        // NESTED ENUMERATIONS ////////////////////////////////////////////////

        private enum FileFormat       { UTF8, UTF16 }
        /// <summary>
        /// Declared in processing order; each state is visited once, except LogEntryElements, which
        /// repeats once per entry (a self-closed LogEntries visits neither it nor the stop node).
        /// </summary>
        private enum ProcessingState  { XmlDeclarationLine, LogEntriesElementStartNode, LogEntryElements, LogEntriesElementStopNode, EndOfFile }

        ///////////////////////////////////////////////////////////////////////
        // NESTED DELEGATES ///////////////////////////////////////////////////

        private delegate int GetBytesHandler(string s, int charIndex, int charCount, byte[] bytes,int byteIndex);
    }
}
