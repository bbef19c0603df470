namespace Microsoft.UniversalStore.HardwareWorkflow.InfReader
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using System.Xml;

    /// <summary>
    /// Reads an INF file as XML: an inf element holding one section element per [header], each
    /// holding one item element per data line, whose values are field elements.
    /// </summary>
    public sealed class InfReader : IDisposable
    {
        #region Member variables

        private readonly string _path;
        private readonly bool _throwOnError;
        private string _outerXml;

        #endregion

        #region Constructors

        /// <param name="path">Path of the INF file.</param>
        /// <param name="throwOnError">When true, content that is not an INF throws
        /// <see cref="ParsingException"/>; when false, such lines are passed over.</param>
        public InfReader(string path, bool throwOnError)
        {
            this._path = path;
            this._throwOnError = throwOnError;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Parses the file and moves onto the inf element. Returns true the first time and false
        /// after that.
        /// </summary>
        /// <exception cref="ParsingException">The file is not an INF.</exception>
        public bool Read()
        {
            if (this._outerXml != null)
            {
                return false;
            }

            string text;
            using (StreamReader reader = new StreamReader(this._path, Encoding.Default, true))
            {
                text = reader.ReadToEnd();
            }

            this._outerXml = this.Parse(text);
            return true;
        }

        /// <summary>
        /// Returns the inf element and its content, without an XML declaration.
        /// </summary>
        public string ReadOuterXml()
        {
            return this._outerXml ?? string.Empty;
        }

        public void Dispose()
        {
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Returns the text before the first ';' outside double quotes.
        /// </summary>
        private static string StripComment(string line)
        {
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == '"')
                {
                    quoted = !quoted;
                }
                else if (!quoted && line[i] == ';')
                {
                    return line.Substring(0, i);
                }
            }

            return line;
        }

        /// <summary>
        /// Splits text at the separator outside double quotes; only at the first one when once is
        /// true.
        /// </summary>
        private static List<string> Split(string text, char separator, bool once)
        {
            List<string> parts = new List<string>();
            bool quoted = false;
            int start = 0;
            for (int i = 0; i < text.Length && !(once && parts.Count > 0); i++)
            {
                if (text[i] == '"')
                {
                    quoted = !quoted;
                }
                else if (!quoted && text[i] == separator)
                {
                    parts.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }

            parts.Add(text.Substring(start));
            return parts;
        }

        /// <summary>
        /// Trims a value and removes its double quotes; "" inside quotes stands for one quote.
        /// </summary>
        private static string Unquote(string value)
        {
            value = value.Trim();
            StringBuilder result = new StringBuilder(value.Length);
            bool quoted = false;
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] != '"')
                {
                    result.Append(value[i]);
                }
                else if (quoted && i + 1 < value.Length && value[i + 1] == '"')
                {
                    result.Append('"');
                    i++;
                }
                else
                {
                    quoted = !quoted;
                }
            }

            return result.ToString();
        }

        private string Parse(string text)
        {
            StringBuilder xml = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings { OmitXmlDeclaration = true };
            using (XmlWriter writer = XmlWriter.Create(xml, settings))
            {
                writer.WriteStartElement("inf");
                bool inSection = false;
                string[] lines = text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
                for (int number = 0; number < lines.Length; number++)
                {
                    // A line that ends in a backslash goes on with the next one.
                    string line = StripComment(lines[number]).TrimEnd();
                    while (line.EndsWith("\\", StringComparison.Ordinal) && number + 1 < lines.Length)
                    {
                        line = line.Substring(0, line.Length - 1) + StripComment(lines[++number]).TrimEnd();
                    }

                    line = line.Trim();
                    if (line.Length == 0)
                    {
                        continue;
                    }

                    bool header = line[0] == '[';
                    string problem = null;
                    try
                    {
                        XmlConvert.VerifyXmlChars(line);
                    }
                    catch (XmlException)
                    {
                        problem = "a character that XML cannot hold";
                    }

                    if (problem == null && header && line.IndexOf(']') < 0)
                    {
                        problem = "a section header without ']'";
                    }
                    else if (problem == null && !header && !inSection)
                    {
                        problem = "a line before the first section";
                    }

                    if (problem != null)
                    {
                        this.Fail(number, problem);
                        continue;
                    }

                    if (header)
                    {
                        if (inSection)
                        {
                            writer.WriteEndElement();
                        }

                        writer.WriteStartElement("section");
                        writer.WriteAttributeString("name", line.Substring(1, line.IndexOf(']') - 1).Trim());
                        inSection = true;
                        continue;
                    }

                    List<string> keyAndValues = Split(line, '=', true);
                    writer.WriteStartElement("item");
                    if (keyAndValues.Count > 1)
                    {
                        writer.WriteAttributeString("key", Unquote(keyAndValues[0]));
                    }

                    foreach (string field in Split(keyAndValues[keyAndValues.Count - 1], ',', false))
                    {
                        writer.WriteElementString("field", Unquote(field));
                    }

                    writer.WriteEndElement();
                }

                writer.WriteEndDocument();
            }

            return xml.ToString();
        }

        private void Fail(int lineIndex, string what)
        {
            if (this._throwOnError)
            {
                throw new ParsingException(string.Format(
                    CultureInfo.InvariantCulture, "{0}({1}): {2}.", this._path, lineIndex + 1, what));
            }
        }

        #endregion
    }

    /// <summary>
    /// Thrown when a file that is read as an INF is not one.
    /// </summary>
    [Serializable]
    public class ParsingException : Exception
    {
        public ParsingException(string message)
            : base(message)
        {
        }
    }
}
