namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    using System;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.Text;
    using System.Xml;

    /// <summary>
    /// Resolves and caches strings from the driver inf file.
    /// </summary>
    internal sealed class DriverInfStringsUtility
    {
        #region Fields

        /// <summary>
        /// This is the unlocalized [Strings] section and is used only when all languages are not
        /// requested.
        /// </summary>
        private XmlNode _stringsSection;
        /// <summary>
        /// This holds every section whose name starts with "strings", such as localized
        /// strings.0409, and the plain one too.
        /// </summary>
        private XmlNodeList _allStringsSections;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the DriverInfStringsUtility class.
        /// </summary>
        /// <param name="infXml">The Inf file of interest</param>
        public DriverInfStringsUtility(XmlNode infXml)
        {
            if (infXml == null)
            {
                throw new ArgumentNullException("infXml");
            }

            _stringsSection = infXml.SelectSingleNode("section[@name=\"strings\"]");
            _allStringsSections = infXml.SelectNodes("section[starts-with(@name, \"strings\")]");
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Resolve strings inside of the value.
        /// </summary>
        /// <param name="value">A value to resolve</param>
        /// <returns>The resolved result</returns>
        public String ResolveTokens(String value)
        {
            // This always returns one entry. If there is no strings section, the value comes back
            // unchanged.
            return ResolveTokens(value, false)[0];
        }

        /// <summary>
        /// Resolve strings inside of the value.
        /// </summary>
        /// <param name="value">A value to resolve</param>
        /// <param name="allLanguages">True if all languages should be resolved.
        /// False if most preferred should be used.</param>
        /// <returns>The resolved result</returns>
        public StringCollection ResolveTokens(String value, Boolean allLanguages)
        {
            StringCollection stringList = new StringCollection();

            // Each strings section resolves the value separately. Identical results are added only
            // once, so a value with no tokens gives one entry.
            if (allLanguages && _allStringsSections.Count > 0)
            {
                foreach (XmlNode stringSection in _allStringsSections)
                {
                    String workingString = ResolveTokens(value, stringSection);
                    if (!stringList.Contains(workingString))
                    {
                        stringList.Add(workingString);
                    }
                }
            }
            else if (!allLanguages && _stringsSection != null)
            {
                stringList.Add(ResolveTokens(value, _stringsSection));
            }
            else
            {
                // If no suitable strings section exists, the raw value is returned. Callers
                // therefore always get at least one element.
                stringList.Add(value);
            }

            return stringList;
        }

        /// <summary>
        /// This is intended to be used to construct an xpath query that properly resolves
        /// strings in the driver package in the xpath query. It is mainly used for the IFBlocks
        /// where we need to query against all the attributes.
        /// </summary>
        /// <param name="xPath">An XML XPath string with "or's" that can be resolved</param>
        /// <returns>An XML XPath string with tokens that have been replaced</returns>
        public String ResolveTokensInXPath(String xPath)
        {
            // Only the text between the first '[' and the following ']' is resolved. Any later
            // predicates are copied through unchanged.
            Int32 beginIndex = xPath.IndexOf('[');
            if (beginIndex == -1)
            {
                throw new ArgumentException("XPath query was missing the starting delimiter.", "xPath");
            }

            String xPathBeginSegment = xPath.Substring(0, beginIndex + 1);
            Int32 endIndex = xPath.IndexOf(']', beginIndex + 1);
            if (endIndex == -1)
            {
                throw new ArgumentException("XPath query was missing the ending delimiter.", "xPath");
            }

            String xPathEndSegment = xPath.Substring(endIndex, xPath.Length - endIndex);
            String expression = xPath.Substring(beginIndex + 1, endIndex - beginIndex - 1);
            // The first resolution is used as is, and each other language is OR-ed on in
            // parentheses. For example, [a] with two results gives [a or (b)].
            StringCollection resolvedSegments = ResolveTokens(expression, true);
            StringBuilder sb = new StringBuilder(512);
            sb.Append(xPathBeginSegment);
            sb.Append(resolvedSegments[0]);

            for (Int32 i = 1; i < resolvedSegments.Count; i++)
            {
                sb.Append(" or (");
                sb.Append(resolvedSegments[i]);
                sb.Append(')');
            }

            sb.Append(xPathEndSegment);
            return sb.ToString();
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Resolve strings inside of the value.
        /// </summary>
        /// <param name="value">A value to resolve</param>
        /// <param name="stringsSection">A xml section with named string values</param>
        /// <returns>The resolved result</returns>
        private static String ResolveTokens(String value, XmlNode stringsSection)
        {
            // IndexOf finds the first instance when scanning front to back
            Int32 index;
            // current is the search start. After a failed lookup it moves past the closing '%', so
            // that '%' can't be used as an opener.
            Int32 current = 0;

            // Since the string will continue to grow, we can't save the value
            while ((index = value.IndexOf('%', current)) > -1)
            {
                // This searches forward for the closing %, current is always the
                // index of the closing %.
                current = value.IndexOf('%', index + 1);

                // No closing %
                if (current == -1)
                {
                    // An unmatched '%' ends the search and leaves the rest of the value as it is.
                    break;
                }

                // Now, we try to match the string case insensitively without the %
                String stringKey = value.Substring(index + 1, (current - index) - 1);

                // "%%" gives an empty key. It is skipped and left in the value as literal text.
                if (stringKey.Length > 0)
                {
                    // The key is placed into XPath without escaping. The XPath attribute
                    // comparison is case-sensitive, and it uses the key text as written.
                    XmlNode stringsNode = stringsSection.SelectSingleNode(String.Format(
                           CultureInfo.InvariantCulture, "item[@key=\"{0}\"]/field", stringKey));

                    if (stringsNode != null)
                    {
                        // We grab the string that found a match
                        String startString = value.Substring(0, index);
                        String endString;

                        // Added +1 here, to pass the end of the '%'
                        if ((current = current + 1) < value.Length)
                        {
                            endString = value.Substring(current, value.Length - current);
                        }
                        else
                        {
                            endString = String.Empty;
                        }

                        // Store all 3 parts of the string
                        value = startString + stringsNode.InnerText + endString;
                        // The search resumes at the end of the substituted text, so any '%' inside
                        // a replacement is never expanded. For example, "%a%x" with a=1 becomes
                        // "1x" and scanning continues at "x".
                        current = value.Length - endString.Length - 1;
                    }
                }

                // Move past this once in the string
                current++;
            }

            // A value containing no '%' is returned unchanged.
            return value;
        }

        #endregion
    }
}
