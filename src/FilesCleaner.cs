namespace Evveto.A2Go.SupportFilesCleaner
{
    #region References
    using System;
    using System.Collections.Specialized;
    using System.IO;
    using System.Linq;
    #endregion

    /// <summary>
    ///  Control help handling to clean number of support files of an archive 
    /// </summary>
    public class FilesCleaner
    {
        #region Private Fields
        /// <summary>
        /// Stored but never read by the cleanup itself: only the dates found by ArchiveAnalyzer
        /// decide what is deleted.
        /// </summary>
        private StringCollection selectedLogs;
        private StringCollection selectedHistories;
        /// <summary>
        /// Sets the option and path defaults and creates LogInfos, so Execute can call
        /// LogInfos.Clear without a null check.
        /// </summary>
        private void Clear()
        {
            this.ArchivePath = string.Empty;
            this.BackupFolderPath = string.Empty;
            this.ErrorMessage = string.Empty;
            this.BackupBeforeClean = false;
            this.CleanupLogs = false;
            this.CleanupHistories = false;
            this.LogInfos = new StringCollection();
        }
        private void OnBeginProcess()
        {
            if (this.BeginProcess != null)
                this.BeginProcess(null, EventArgs.Empty);
        }
        /// <summary>
        /// The sender is always null, so subscribers cannot tell which cleaner raised the event.
        /// </summary>
        private void OnEndProcess(string message, bool reviewRequired)
        {
            if (this.EndProcess != null)
                this.EndProcess(null, new ItemProcessEvent(message, reviewRequired));
        }
        private void OnItemProcess(string message, bool reviewRequired)
        {
            if (this.ItemProcess != null)
                this.ItemProcess(null, new ItemProcessEvent(message, reviewRequired));
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Keeps the newest incremental log (the largest key) and deletes every older one. With one
        /// log or none, nothing is deleted.
        /// </summary>
        private void CleanupLogFiles(ArchiveFolderHelper archiveFolderHelper, ArchiveAnalyzer archiveAnalyzer)
        {
            int incrementalLogsCount = archiveAnalyzer.IncrementalLogsList.Count;

            if (incrementalLogsCount > 1)
            {//at least 2 incremental logs must exist to proceed with log files removal
                int incrementalLogIndex = -1;
                // A descending sort puts the most recent log first, so index 0 is the one that is
                // kept. Dictionary order alone gives no such guarantee.
                var logSearched = from pair in archiveAnalyzer.IncrementalLogsList
                                  orderby pair.Key descending
                                  select pair;

                foreach (var pair in logSearched)
                {
                    incrementalLogIndex++;

                    // Index 0 is the newest log. It is left in place because the creator may still
                    // use it.
                    if (incrementalLogIndex > 0)
                    {//skip the most recent 
                        if (this.DeleteFileAndFolder(archiveFolderHelper.IncrementalLogsFolderPath, pair.Value))
                            this.LogInfos.Add(
                                string.Format(
                                    "Log files deleted. Create date: {0}, name: ...\\update\\logs\\{1}.*",
                                    pair.Key, pair.Value)
                            );
                    }
                    else
                    {
                        LogInfos.Add(
                            string.Format(
                                "Log files ignored. Create date: {0}, name: ...\\update\\logs\\{1}.*. These log files could be used by the creator.",
                                pair.Key, pair.Value)
                        );
                    }
                }//end for
            }//end if

            // Runs after the deletions, so the logs folder is removed only when nothing is left
            // inside it.
            this.RemoveEmptyDirectory(archiveFolderHelper.IncrementalLogsFolderPath);
        }
        /// <summary>
        /// Deletes every history except those ArchiveAnalyzer marked as newer than the index build
        /// date. Those are kept for the indexer.
        /// </summary>
        private void CleanupHistoryFiles(ArchiveFolderHelper archiveFolderHelper, ArchiveAnalyzer archiveAnalyzer)
        {
            int historiesCount = archiveAnalyzer.HistoriesList.Count;

            if (historiesCount > 0)
            {//at least one history must exists
                var historiesSearched = from pair in archiveAnalyzer.HistoriesList
                                        orderby pair.Key descending
                                        select pair;

                foreach (var pair in historiesSearched)
                {
                    // The keys are the same DateTime values taken from HistoriesList, so an exact
                    // key match finds the entries to keep.
                    bool historyToIgnore = archiveAnalyzer.IgnoreHistoriesList.ContainsKey(pair.Key);
                    if (!historyToIgnore)
                    {
                        if (this.DeleteFileAndFolder(archiveFolderHelper.HistoriesFolderPath, pair.Value))
                            this.LogInfos.Add(
                                string.Format(
                                    "History data deleted. Create date: {0}, folder name: ...\\update\\history\\{1}",
                                    pair.Key, pair.Value)
                            );
                    }
                    else
                    {
                        LogInfos.Add(
                            string.Format(
                                "History data ignored. Create date: {0}, folder name: ...\\update\\history\\{1}. This history data could be used by the indexer.",
                                pair.Key, pair.Value)
                        );
                    }
                }//end for
            }//end if

            // Runs after the deletions, so the histories folder is removed only when nothing is
            // left inside it.
            this.RemoveEmptyDirectory(archiveFolderHelper.HistoriesFolderPath);
        }
        /// <summary>
        /// Files and subfolders are both checked, so a folder that still holds anything is kept.
        /// </summary>
        private void RemoveEmptyDirectory(string dirPath)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(dirPath);
            if (dirInfo.Exists)
            {
                FileSystemInfo[] entries = dirInfo.GetFileSystemInfos();

                if (entries.Length == 0)
                {
                    dirInfo.Delete(true);
                }
            }
        }
        /// <summary>
        /// Deletes the files matching "name.*" in folderPath and also a subfolder named after the
        /// same entry. Returns true when at least one file was deleted.
        /// </summary>
        private bool DeleteFileAndFolder(string folderPath, string fileName)
        {
            bool result = false;
            DirectoryInfo parentFolder = new DirectoryInfo(folderPath);

            if (parentFolder.Exists)
            {
                try
                {
                    // The ".*" pattern removes every file that shares the base name, for example
                    // "x.xml" and "x.txt".
                    FileInfo[] files = parentFolder.GetFiles(string.Format("{0}.*", fileName));
                    foreach (FileInfo file in files)
                    {
                        file.Delete();

                        // The size is added in whole KB per file after truncation, so a 1500-byte
                        // file adds 1 and a 900-byte file adds 0.
                        this.TotalDeletedFilesSizeKB += file.Length / 1024;
                        this.TotalFilesDeleted++;
                        result = true;

                        this.OnItemProcess(string.Format("Files deleted: {0}", this.TotalFilesDeleted), false);
                    }

                    DirectoryInfo folder = new DirectoryInfo(Path.Combine(parentFolder.FullName, fileName));
                    if (folder.Exists)
                    {
                        // Recursing through DeleteFolder first counts each file and raises its
                        // progress event. The Delete(true) that follows removes whatever is left.
                        if (DeleteFolder(folder.FullName)) result = true;
                        if (Directory.Exists(folder.FullName))
                            Directory.Delete(folder.FullName, true);
                    }
                }
                catch { }
            }

            return result;
        }
        /// <summary>
        /// Deletes files at every depth. The result reflects only files at the top level: deletions
        /// inside subfolders count in the totals but do not set it.
        /// </summary>
        private bool DeleteFolder(string folderName)
        {
            bool result = false;
            DirectoryInfo folder = new DirectoryInfo(folderName);

            foreach (FileInfo file in folder.GetFiles())
            {
                file.Delete();

                this.TotalDeletedFilesSizeKB += file.Length / 1024;
                this.TotalFilesDeleted++;
                result = true;

                this.OnItemProcess(string.Format("Files deleted: {0}", this.TotalFilesDeleted), false);
            }

            foreach (DirectoryInfo dir in folder.GetDirectories())
            {
                DeleteFolder(dir.FullName);
                // A plain Delete works here because the recursive call has already emptied the
                // subfolder.
                dir.Delete();
            }

            return result;
        }
        /// <summary>
        /// Builds a stamp such as "2024-03-05 14:07:09.0042      [I]". The milliseconds are padded
        /// to four digits.
        /// </summary>
        private string GetDateTimeStamp()
        {
            DateTime now = DateTime.Now;
            return string.Format("{0}-{1}-{2} {3}:{4}:{5}.{6}      [I]", now.Year.ToString("0000"), now.Month.ToString("00"), now.Day.ToString("00"),
                now.Hour.ToString("00"), now.Minute.ToString("00"), now.Second.ToString("00"), now.Millisecond.ToString("0000"));
        }
        /// <summary>
        /// Writes only when exactly one "*-log.txt" file is found in the archive folder. With none
        /// or several, it writes nothing and returns false.
        /// </summary>
        private bool AppendInfosToInitialLog()
        {
            bool result = false;
            DirectoryInfo parentFolder = new DirectoryInfo(this.ArchivePath);
            if (parentFolder.Exists)
            {
                try
                {
                    FileInfo[] files = parentFolder.GetFiles("*-log.txt");

                    if (files.Length == 1)
                    {
                        using (StreamWriter logFile = File.AppendText(files[0].FullName))
                        {
                            // Two bare timestamp lines come first and act as a separator before
                            // the header line.
                            logFile.WriteLine(this.GetDateTimeStamp());
                            logFile.WriteLine(this.GetDateTimeStamp());
                            logFile.WriteLine(string.Format("{0} Support files cleanup information (Appended by the support files cleaner utility)",
                                  this.GetDateTimeStamp())
                           );

                            foreach (string info in this.LogInfos)
                            {
                                logFile.WriteLine(
                                    string.Format("{0} \t{1}", this.GetDateTimeStamp(), info )
                                );
                            }

                            result = true;
                        }
                    }
                }
                catch { }
            }

            return result;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Sum of deleted files in kilobytes
        /// </summary>
        public long TotalDeletedFilesSizeKB { get; private set; }

        /// <summary>
        /// Sum of deleted files
        /// </summary>
        public long TotalFilesDeleted { get; private set; }

        /// <summary>
        /// In case of an error occured, error message
        /// </summary>
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// Exported PST/MSG archive folder path
        /// </summary>
        public string ArchivePath { get; private set; }

        /// <summary>
        /// Backup folder path supplied at construction
        /// </summary>
        public string BackupFolderPath { get; private set; }

        /// <summary>
        /// "Backup before clean" option supplied at construction
        /// </summary>
        public bool BackupBeforeClean { get; private set; }

        /// <summary>
        /// If enabled, older log files will be removed
        /// </summary>
        public bool CleanupLogs { get; private set; }

        /// <summary>
        /// If enabled, older import information files of incremental updates will be removed.
        /// </summary>
        public bool CleanupHistories { get; private set; }

        /// <summary>
        /// If enabled, will append a feedback of files removed with the initial pst/msg exported log file
        /// </summary>
        public bool IncludeCleanupInformationToLogFile { get; private set; }

        /// <summary>
        /// Collection of related informations to the deleted files
        /// </summary>
        internal StringCollection LogInfos { get; private set; }
        #endregion

        #region Public Methods
        /// <summary>
        /// Constructor requiring the following parameters:
        /// </summary>
        /// <param name="archivePath">Folder path of an archive that was exported with the Evveto PST exporter utility</param>
        /// <param name="cleanupLogs">If enabled, older log files will be removed</param>
        /// <param name="cleanupHistories">If enabled, older import information files of incremental updates will be removed</param>
        /// <param name="backupBeforeClean">"Backup before clean" option</param>
        /// <param name="includeCleanupInformationToLogFile">If enabled, will append a feedback of files removed with the initial pst/msg exported log file</param>
        /// <param name="backupFolderPath">Backup folder path</param>
        /// <param name="selectedLogs">Selected log files</param>
        /// <param name="selectedHistories">Selected history files</param>
        public FilesCleaner(string archivePath, bool cleanupLogs, bool cleanupHistories, bool backupBeforeClean,
            bool includeCleanupInformationToLogFile, string backupFolderPath, StringCollection selectedLogs, StringCollection selectedHistories)
        {
            // Clear runs first so LogInfos exists and any option not passed in keeps its default.
            this.Clear();
            this.ArchivePath = archivePath;
            this.BackupBeforeClean = backupBeforeClean;
            this.BackupFolderPath = backupFolderPath;
            this.CleanupLogs = cleanupLogs;
            this.CleanupHistories = cleanupHistories;
            this.IncludeCleanupInformationToLogFile = includeCleanupInformationToLogFile;
            // Null collections become empty ones, so later code never has to check for null.
            this.selectedLogs = selectedLogs ?? new StringCollection();
            this.selectedHistories = selectedHistories ?? new StringCollection();
        }

        /// <summary>
        /// Execute the processing of cleanup based on the options specified at the constructor
        /// </summary>
        public void Execute()
        {
            // Counters and LogInfos are reset so that each Execute reports only its own run.
            this.ErrorMessage = string.Empty;
            this.LogInfos.Clear();
            this.TotalFilesDeleted = 0;
            this.TotalDeletedFilesSizeKB = 0;

            bool endProcessWithError = false;
            string processResult = "No support files removed.";
            selectedLogs = selectedLogs ?? new StringCollection();
            selectedHistories = selectedHistories ?? new StringCollection();

            try
            {
                this.OnBeginProcess();

                ArchiveFolderHelper archiveFolderHelper = new ArchiveFolderHelper(this.ArchivePath);

                if (archiveFolderHelper.IsValidArchive)
                {//must be a valid archive folder before doing anything
                    if (archiveFolderHelper.IsWritable)
                    {//fail if output location (to be cleaned) is not writable
                        if (archiveFolderHelper.UpdateFolderExists)
                        {//archive previously updated
                            //valid path to process
                            this.ArchivePath = archiveFolderHelper.ArchiveParentFolder;

                            ArchiveAnalyzer archiveAnalyzer = new ArchiveAnalyzer(archiveFolderHelper);
                            archiveAnalyzer.Execute();

                            if (this.CleanupLogs)
                            {
                                this.CleanupLogFiles(archiveFolderHelper, archiveAnalyzer);
                            }

                            if (this.CleanupHistories)
                            {
                                this.CleanupHistoryFiles(archiveFolderHelper, archiveAnalyzer);
                            }

                            // If neither total is above zero, processResult stays "No support
                            // files removed.".
                            if (this.TotalFilesDeleted > 0)
                            {
                                processResult = string.Format("Files deleted: {0}", this.TotalFilesDeleted);
                                LogInfos.Add(
                                    string.Format("Total deleted files: {0}", this.TotalFilesDeleted)
                                );
                            }

                            if (this.TotalDeletedFilesSizeKB > 0)
                            {
                                // Adding back from truncated KB totals gives a label that is
                                // rounded down. For example, 2048 KB is shown as "2 MB".
                                string sizeLabel = FilesCleanerUtilities.GetFormattedSizeFromBytes(this.TotalDeletedFilesSizeKB * 1024);
                                processResult = string.Format("{0}, deleted files size: {1}",
                                    processResult,
                                    sizeLabel
                                );
                                LogInfos.Add(
                                    string.Format("Total deleted files size: {0}", sizeLabel)
                                );
                            }

                            // The log is appended only when at least one file was deleted, so a
                            // run that removes nothing leaves the export log untouched.
                            if (this.IncludeCleanupInformationToLogFile &&
                                this.TotalFilesDeleted > 0 &&
                                this.LogInfos.Count > 0)
                            {//Append cleanup information inside initial pst/msg export log file
                                this.AppendInfosToInitialLog();
                            }
                        }
                    }
                    else
                    {//abort folder not writable
                        this.ErrorMessage = string.Format("Folder not writable, please check rights: {0}", this.ArchivePath);
                        processResult = "Archive not writable.";
                        endProcessWithError = true;
                    }
                }
                else
                {
                    // An invalid archive sets no ErrorMessage. Only the end event reports the
                    // failure.
                    processResult = "Archive not valid.";
                    endProcessWithError = true;
                }

            }
            catch (Exception ex)
            {
                // The end event still fires through finally, with whatever result was reached,
                // and asks for a review.
                this.ErrorMessage = ex.ToString();
                endProcessWithError = true;
            }
            finally
            {
                this.OnEndProcess(string.Format("Cleanup completed. {0}", processResult), endProcessWithError);
            }
        }

        #region Events
        /// <summary>
        /// Occured to indicate processing initialization started
        /// </summary>
        public event EventHandler BeginProcess;

        /// <summary>
        /// Occured when an item is cleaned
        /// </summary>
        public event EventHandler<ItemProcessEvent> ItemProcess;

        /// <summary>
        /// Occured when all items are cleaned
        /// </summary>
        public event EventHandler<ItemProcessEvent> EndProcess;
        #endregion
        #endregion
    }
}
