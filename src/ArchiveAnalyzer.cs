/*
 * Gathers dates and file lists from an exported archive so the cleaner can tell which update logs
 * and histories are old enough to remove. Execute copies the parent folder path from the
 * ArchiveFolderHelper and runs Analyze. Analyze reads the index build date from the index fields
 * file and the latest folder export date from the metadata mailbox.xml, then loads the incremental
 * logs and histories keyed by date. When the export is newer than the index, histories newer than
 * the index are copied into IgnoreHistoriesList. DateTime.MinValue stands for "not found"
 * throughout, and every XML read goes through the one shared XmlDoc instance, whose Load replaces
 * any earlier content.
 */
namespace Evveto.A2Go.SupportFilesCleaner
{
    #region References
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Xml;
    #endregion

    /// <summary>
    /// Perform the analysis of an archive. Useful to determine potential risks before files removal
    /// </summary>
    internal class ArchiveAnalyzer
    {
        #region Private Fields
        /// <summary>
        /// Set once by the constructor; its folder paths and existence flags drive every read, and
        /// a null helper makes Execute do nothing.
        /// </summary>
        private ArchiveFolderHelper archiveFolderHelper;
        #endregion

        #region Private Methods
        /// <summary>
        /// When no index was located the helper's IndexFolder is empty, the reader's directory
        /// check fails, FileLoaded stays false and MinValue comes back; MinValue also comes back
        /// when the fields file loads but its built-on value is missing or unreadable.
        /// </summary>
        private DateTime GetIndexCreateDate()
        {
            DateTime result = DateTime.MinValue;

            IndexFieldsFileReader indexFileReader = new IndexFieldsFileReader(this.archiveFolderHelper.IndexFolder);
            if (indexFileReader.FileLoaded)
            {
                result = indexFileReader.BuiltDate;
            }

            return result;
        }
        /// <summary>
        /// Returns the latest "exported" attribute over all folder elements at any depth, so
        /// folders exported at 2021-03-01 and 2021-04-10 give 2021-04-10. A missing mailbox.xml, or
        /// folders without the attribute, leave MinValue; nothing here catches a load or parse
        /// exception, so it reaches the caller.
        /// </summary>
        private DateTime GetArchiveExportedDate()
        {
            DateTime exportedDate = DateTime.MinValue;
            string exportedLogFileName = Path.Combine(this.archiveFolderHelper.MetadataFolder, "mailbox.xml");

            if (File.Exists(exportedLogFileName))
            {
                XmlDoc xmlDoc = XmlDoc.Instance();
                if (xmlDoc != null)
                {
                    xmlDoc.Load(exportedLogFileName);

                    XmlNodeList foldersList = xmlDoc.SelectNodes(".//folder");
                    if (foldersList != null)
                    {
                        foreach (XmlNode xmlFolder in foldersList)
                        {
                            string exported = FilesCleanerUtilities.GetAttributeValue(xmlFolder, "exported");
                            if (!string.IsNullOrEmpty(exported))
                            {
                                // Compact values without separators are expanded before parsing,
                                // so 20210410T093000 becomes 2021-04-10T09:30:00.
                                DateTime folderExportedDate = FilesCleanerUtilities.IsoToDateTime(exported);
                                if (folderExportedDate > exportedDate)
                                {
                                    exportedDate = folderExportedDate;
                                }
                            }
                        }
                    }
                }
            }

            return exportedDate;
        }
        /// <summary>
        /// Returns true only when archive-start under ProgressArchiveInfo/account holds non-blank
        /// text that parses; any load or parse exception is swallowed, leaving false and MinValue.
        /// </summary>
        private bool ReadArchiveExportDateFromXmlLogFile(string filePath, out DateTime exportDate)
        {
            bool result = false;
            exportDate = DateTime.MinValue;

            try
            {
                //load log infos from the xml given path
                XmlDoc xmlDoc = XmlDoc.Instance();
                if (xmlDoc != null)
                {
                    xmlDoc.Load(filePath);

                    //grab export date
                    XmlNode archiveDateNode = xmlDoc.SelectSingleNode("/ProgressArchiveInfo/account/archive-start");
                    if (archiveDateNode != null && !string.IsNullOrWhiteSpace(archiveDateNode.InnerText))
                    {
                        exportDate = FilesCleanerUtilities.IsoToDateTime(archiveDateNode.InnerText);
                        result = true;
                    }
                }
            }
            catch
            {
                //not a valid xml file or export date were not found
            }

            return result;
        }
        /// <summary>
        /// Maps each readable log's export date to its file name without extension, which the
        /// cleaner later uses as a "name.*" pattern to delete that log's files; logs without a
        /// readable date are left out.
        /// </summary>
        private void LoadIncrementalLogs()
        {
            this.IncrementalLogsList.Clear();
            if (this.archiveFolderHelper.IncrementalLogsFolderExists)
            {
                // Per-file read failures are handled inside ReadArchiveExportDateFromXmlLogFile,
                // so this catch covers directory access errors, which leave the list empty.
                try
                {
                    DateTime exportDate;

                    DirectoryInfo dirInfo = new DirectoryInfo(this.archiveFolderHelper.IncrementalLogsFolderPath);
                    FileInfo[] files = dirInfo.GetFiles("*.xml");

                    foreach (FileInfo file in files)
                    {
                        if (this.ReadArchiveExportDateFromXmlLogFile(file.FullName, out exportDate) &&
                            !this.IncrementalLogsList.ContainsKey(exportDate))
                        {
                            // A second log with the same export date is left out (and left in
                            // place), so the scan goes on.
                            this.IncrementalLogsList.Add(
                                exportDate,
                                Path.GetFileNameWithoutExtension(file.FullName)
                            );
                        }
                    }
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// History file names are themselves the dates, so 20210410T093000.xml is keyed by
        /// 2021-04-10T09:30:00 with the value "20210410T093000".
        /// </summary>
        private void LoadHistories()
        {
            this.HistoriesList.Clear();
            if (this.archiveFolderHelper.HistoriesFolderExists)
            {
                try
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(this.archiveFolderHelper.HistoriesFolderPath);
                    FileInfo[] files = dirInfo.GetFiles("*.xml");

                    foreach (FileInfo file in files)
                    {
                        string historyDateStr = Path.GetFileNameWithoutExtension(file.FullName);
                        // A name that does not parse, or a second file with the same date, throws
                        // out of the loop; the catch below then keeps only the entries added
                        // before it.
                        if (!string.IsNullOrWhiteSpace(historyDateStr))
                            this.HistoriesList.Add(FilesCleanerUtilities.IsoToDateTime(historyDateStr), historyDateStr);
                    }
                }
                catch
                {

                }
            }
        }
        /// <summary>
        /// The index date and export date are read before the ignore list is built at the end,
        /// because that step depends on both; the two list loads do not depend on them.
        /// </summary>
        private void Analyze()
        {
            DateTime indexDateCreation = this.GetIndexCreateDate();
            if (indexDateCreation != DateTime.MinValue)
            {
                this.IndexExists = true;
                this.IndexCreatedDate = indexDateCreation;
            }

            DateTime archiveExportedDate = this.GetArchiveExportedDate();
            if (archiveExportedDate != DateTime.MinValue)
            {
                this.ArchiveExportedDate = archiveExportedDate;
            }

            this.LoadIncrementalLogs();
            this.LoadHistories();

            // With an index built 2021-03-01, an export at 2021-04-10 and histories dated
            // 2021-02-15 and 2021-03-20, only the 2021-03-20 history is ignored. When the export
            // is not newer than the index, nothing is ignored and every history stays eligible for
            // deletion.
            if (this.IndexExists && archiveExportedDate > indexDateCreation)
            {
                //compute histories to ignore (histories that were recent compared to the index 
                //should be used by the indexer and so be ignored here)
                foreach (KeyValuePair<DateTime, string> pair in this.HistoriesList)
                {
                    if (pair.Key > indexDateCreation)
                    {
                        this.IgnoreHistoriesList.Add(pair.Key, pair.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Gives each property its "nothing found" value; called only from the constructor, so the
        /// dictionaries are created once per analyzer.
        /// </summary>
        private void Reset()
        {
            this.IndexExists = false;
            this.IndexCreatedDate = DateTime.MinValue;
            this.ArchiveExportedDate = DateTime.MinValue;
            this.ArchivePath = string.Empty;
            this.IncrementalLogsList = new Dictionary<DateTime, string>();
            this.HistoriesList = new Dictionary<DateTime, string>();
            this.IgnoreHistoriesList = new Dictionary<DateTime, string>();
        }
        #endregion

        #region internal properties
        #region calculated
        /// <summary>
        /// Indicate if the index was created before exporting new messages
        /// </summary>
        internal bool IndexUpdateRequired
        {
            // The MinValue defaults decide the edge cases: with no index and a known export date
            // this is true, and with neither date it is false.
            get
            {
                return this.ArchiveExportedDate > this.IndexCreatedDate;
            }
        }
        #endregion

        #region on construction
        /// <summary>
        /// Indicate if the current pst/msg archive contains an index
        /// </summary>
        internal bool IndexExists { get; private set; }

        /// <summary>
        /// Index creation date
        /// </summary>
        internal DateTime IndexCreatedDate { get; private set; }

        /// <summary>
        /// Exported pst/msg archive date 
        /// </summary>
        internal DateTime ArchiveExportedDate { get; private set; }

        /// <summary>
        /// Exported pst/msg archive folder path
        /// </summary>
        internal string ArchivePath { get; private set; }

        /// <summary>
        /// Available incremental log files inside the archive
        /// </summary>
        internal Dictionary<DateTime, string> IncrementalLogsList { get; private set; }

        /// <summary>
        /// Available histories
        /// </summary>
        internal Dictionary<DateTime,string> HistoriesList { get; private set; }

        /// <summary>
        /// Recent histories to ignore
        /// </summary>
        internal Dictionary<DateTime, string> IgnoreHistoriesList { get; private set; }       
        #endregion

        #endregion

        #region Constructor
        /// <summary>
        /// Constructor using a previously loaded ArchiveFolderHelper to perform the critical analysis
        /// </summary>
        /// <param name="archiveFolderHelper">Helper containing identified folders</param>
        internal ArchiveAnalyzer(ArchiveFolderHelper archiveFolderHelper)
        {
            this.archiveFolderHelper = archiveFolderHelper;
            this.Reset();
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Execute the analysis of the exported archive
        /// </summary>
        internal void Execute()
        {
            // Without a helper the properties keep their Reset values, so IndexExists is false and
            // every list is empty.
            if (this.archiveFolderHelper != null)
            {
                this.ArchivePath = this.archiveFolderHelper.ArchiveParentFolder;
                this.Analyze();
            }
        }
        #endregion
    }
}
