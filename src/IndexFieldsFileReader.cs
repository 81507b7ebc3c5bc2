/*
 * Reads inf/fields.xml under an index folder to expose the index build date, the indexer version
 * and the custom field names. The constructor resets every property, then loads the file only when
 * the folder exists. FileLoaded becomes true as soon as a custom-fields root element is found,
 * before its attributes are parsed. A built-on or built-with value that cannot be parsed leaves
 * its Reset default in place.
 */
namespace Evveto.A2Go.SupportFilesCleaner
{
    #region References
    using System;
    using System.IO;
    using System.Xml;
    using System.Collections.Generic;
    #endregion

    /// <summary>
    /// Used to access the fields.xml file of an index to read related properties
    /// </summary>
    internal class IndexFieldsFileReader
    {
        private void Reset()
        {
            this.IndexFolderPath = string.Empty;
            this.IndexFieldsFilePath = string.Empty;
            this.FileLoaded = false;
            this.IndexerVersion = new Version(0, 0, 0, 0);
            this.BuiltDate = DateTime.MinValue;
            this.CustomFields = new List<string>();
        }
        private void AnalyzeBuiltWithValue(string attrValue)
        {
            if (!string.IsNullOrWhiteSpace(attrValue))
            {
                try
                {
                    int startIndex = attrValue.IndexOf("Version=");
                    if (startIndex > 0)
                    {
                        attrValue = attrValue.Substring(startIndex + "Version=".Length);
                        int endIndex = attrValue.IndexOf(",");
                        if (endIndex > 0)
                        {
                            attrValue = attrValue.Substring(0, endIndex);
                            if (!string.IsNullOrWhiteSpace(attrValue))
                            {
                                this.IndexerVersion = new Version(attrValue);
                            }
                        }
                    }
                }
                catch { }
            }
        }
        private void AnalyzeBuiltDateValue(string attrValue)
        {
            if (!string.IsNullOrEmpty(attrValue))
            {
                try
                {
                    // On a parse failure BuiltDate stays MinValue, which ArchiveAnalyzer treats as
                    // "no index" even though FileLoaded is true.
                    this.BuiltDate = FilesCleanerUtilities.IsoToDateTime(attrValue);
                }
                catch
                {//bad value
                }
            }
        }
        private void LoadCustomFields(XmlNode xmlNode)
        {
            if (xmlNode != null )
            {
                // Only direct custom-field children are read; each non-blank name is added once,
                // in document order.
                XmlNodeList fields = xmlNode.SelectNodes("custom-field");
                if (fields != null)
                {
                    foreach (XmlNode node in fields)
                    {
                        string fieldName = FilesCleanerUtilities.GetAttributeValue(node, "name");
                        if (!string.IsNullOrWhiteSpace(fieldName) && !this.CustomFields.Contains(fieldName))
                        {
                            this.CustomFields.Add(fieldName);
                        }
                    }
                }
            }
        }
        private void LoadFieldsFile()
        {
            string fileName = Path.Combine(this.IndexFolderPath, "inf");
            fileName = Path.Combine(fileName, "fields.xml");
            if (File.Exists(fileName))
            {
                this.IndexFieldsFilePath = fileName;
                XmlDoc xmlDoc = XmlDoc.Instance();
                if (xmlDoc != null)
                {
                    // Load is not guarded here, so an unreadable or malformed file throws out of
                    // the constructor.
                    xmlDoc.Load(this.IndexFieldsFilePath);
                    // A relative path evaluated on the document selects among its child elements,
                    // so this matches only when custom-fields is the root element.
                    XmlNode xmlCustomFields = xmlDoc.SelectSingleNode("custom-fields");
                    if (xmlCustomFields != null)
                    {
                        this.FileLoaded = true;
                        this.AnalyzeBuiltDateValue(FilesCleanerUtilities.GetAttributeValue(xmlCustomFields, "built-on"));
                        this.AnalyzeBuiltWithValue(FilesCleanerUtilities.GetAttributeValue(xmlCustomFields, "built-with"));
                        this.LoadCustomFields(xmlCustomFields);
                    }
                }
            }
        }
        /// <summary>
        /// Constructor using an index folder path containing the fields.xml to read
        /// </summary>
        /// <param name="indexFolderPath">Index folder path</param>
        public IndexFieldsFileReader(string indexFolderPath)
        {
            this.Reset();
            // A missing folder leaves FileLoaded false, IndexFolderPath empty and every value at
            // its Reset default.
            if (Directory.Exists(indexFolderPath))
            {//index folder exists
                this.IndexFolderPath = indexFolderPath;
                this.LoadFieldsFile();
            }
        }

        /// <summary>
        /// Path of the index folder
        /// </summary>
        internal string IndexFolderPath { get; private set; }

        /// <summary>
        /// Path of the fields.xml of the index
        /// </summary>
        internal string IndexFieldsFilePath { get; private set; }

        /// <summary>
        /// Indicate if the fields.xml file of the index was loaded or not
        /// </summary>
        internal bool FileLoaded { get; private set; }

        /// <summary>
        /// Indexer version that built the related index
        /// </summary>
        internal Version IndexerVersion { get; private set; }

        /// <summary>
        /// Index build date
        /// </summary>
        internal DateTime BuiltDate { get; private set; }

        internal List<string> CustomFields { get; private set; }
    }
}
