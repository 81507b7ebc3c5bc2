namespace Evveto.A2Go.SupportFilesCleaner
{
    #region References
    using System;
    using System.Xml;
    using System.Text;
    #endregion

    /// <summary>
    /// Common helper methods used by the files cleaner
    /// </summary>
    internal class FilesCleanerUtilities
    {
        /// <summary>
        /// Returns an empty string rather than null when the node, the name or the attribute is
        /// missing. A null attributeName is not caught here.
        /// </summary>
        internal static string GetAttributeValue(XmlNode node, string attributeName)
        {
            if (node == null || attributeName == string.Empty)
                return string.Empty;

            XmlNode attr = node.Attributes != null ? node.Attributes.GetNamedItem(attributeName) : null;
            if (attr == null) return string.Empty;

            return attr.Value;
        }
        /// <summary>
        /// Accepts "yyyy-MM-ddTHH:mm:ss" or the compact "yyyyMMddTHHmmss". An empty input returns
        /// DateTime(0), which equals DateTime.MinValue.
        /// </summary>
        internal static DateTime IsoToDateTime(string isoDate)
        {
            DateTime result = new DateTime();
            if (isoDate != string.Empty)
            {
                StringBuilder value = new StringBuilder(isoDate, 32);

                // When either separator is missing, the compact form is assumed. A shorter string
                // makes Insert throw.
                if (!isoDate.Contains(":") || !isoDate.Contains("-"))
                {
                    // Separators are inserted from right to left, so earlier offsets stay valid.
                    // For example, "20240305T140709" becomes "2024-03-05T14:07:09".
                    value.Insert(13, ':');
                    value.Insert(11, ':');
                    value.Insert(6, '-');
                    value.Insert(4, '-');
                }

                // The "s" format requires the exact sortable pattern and throws FormatException
                // otherwise.
                result = XmlConvert.ToDateTime(value.ToString(), "s");
            }

            return result;
        }
        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or GB is reached. For example, 3145728
        /// becomes "3 MB", and GB values are never scaled further.
        /// </summary>
        internal static string GetFormattedSizeFromBytes(double bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB" };
            int order = 0;
            while (bytes >= 1024 && order + 1 < sizes.Length)
            {
                order++;
                bytes = bytes / 1024;
            }

            return string.Format("{0:0.##} {1}", bytes, sizes[order]);
        }
    }

    /// <summary>
    /// Contains item information resulted from a process
    /// </summary>
    public class ItemProcessEvent : EventArgs
    {
        /// <summary>
        /// Message informing current status of the process
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Set to True to improve visibility that the information requires to be reviewed again
        /// </summary>
        public bool ReviewRequired { get; set; }

        /// <summary>
        /// Constructor that supplied information relative to the current process
        /// </summary>
        /// <param name="message">Message informing current status of the process</param>
        /// <param name="reviewRequired">Set to True to improve visibility that the information requires to be reviewed again</param>
        public ItemProcessEvent(string message, bool reviewRequired)
        {
            Message = message;
            ReviewRequired = reviewRequired;
        }
    }
}
