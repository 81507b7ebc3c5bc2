namespace Evveto.A2Go.SupportFilesCleaner
{
    #region References
    using System;
    using System.IO;
    using System.Security.Permissions;
    using System.Security;
    #endregion

    /// <summary>
    /// Assist with the identification of related folders of an exported PST/MSG archive
    /// </summary>
    public class ArchiveFolderHelper
    {
        #region Private fields
        private bool isValidArchive;
        private bool isWritable;
        private bool indexFound;
        private string mediaFolder = string.Empty;
        private string metadataFolder = string.Empty;
        private string viewerFolder = string.Empty;
        private string parentFolder = string.Empty;
        private string indexFolder = string.Empty;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor that required the folder of an exported PST/MSG archive
        /// </summary>
        /// <param name="folder">Exported PST/MSG archive folder path</param>
        public ArchiveFolderHelper(string folder)
        {
            this.MediaFoldersCount = 0;
            this.UpdateFolderExists = false;
            this.UpdateFolderPath = string.Empty;
            // IdentifyFolders also sets isWritable and the index folder as side effects, so it
            // must run before those properties are read.
            this.isValidArchive = this.IdentifyFolders(folder);

            if (this.isValidArchive)
            {
                this.UpdateFolderPath = Path.Combine(this.ArchiveParentFolder, "update");
                this.UpdateFolderExists = Directory.Exists(this.UpdateFolderPath);

                // The log and history paths are set only when the update folder exists. Otherwise
                // they stay null.
                if (this.UpdateFolderExists)
                {
                    this.IncrementalLogsFolderPath = Path.Combine(this.UpdateFolderPath, "logs");
                    this.HistoriesFolderPath = Path.Combine(this.UpdateFolderPath, "history");

                    this.HistoriesFolderExists = Directory.Exists(this.HistoriesFolderPath);
                    this.IncrementalLogsFolderExists = Directory.Exists(this.IncrementalLogsFolderPath);
                }
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// The input may be the archive parent, a media-?? folder, or its _metadata or _viewer
        /// child. All of them resolve to the same parent, media, viewer and metadata paths.
        /// </summary>
        private bool IdentifyFolders(string folder)
        {
            try
            {
                // A null folder is not caught by this check. It fails later in the DirectoryInfo
                // constructor, and the catch turns that into false.
                if (folder == string.Empty) throw new Exception("No folder supplied.");

                DirectoryInfo acceptedFolder = new DirectoryInfo(folder);

                if (!acceptedFolder.Exists) throw new Exception("Folder specified does not exist.");

                DirectoryInfo[] subFolders = acceptedFolder.GetDirectories("media-??");

                this.MediaFoldersCount = subFolders.Length;

                if (this.MediaFoldersCount >= 1)
                {//parent folder
                    this.parentFolder = acceptedFolder.FullName;
                    // When several media folders exist, the first one returned is the one used for
                    // viewer and metadata.
                    this.mediaFolder = subFolders[0].FullName;
                    this.viewerFolder = Path.Combine(subFolders[0].FullName, "_viewer");
                    this.metadataFolder = Path.Combine(subFolders[0].FullName, "_metadata");
                }
                else if (acceptedFolder.Name.ToUpper().StartsWith("MEDIA-"))
                {//media-dd folder
                    this.parentFolder = acceptedFolder.Parent.FullName;
                    this.mediaFolder = acceptedFolder.FullName;
                    this.viewerFolder = Path.Combine(acceptedFolder.FullName, "_viewer");
                    this.metadataFolder = Path.Combine(acceptedFolder.FullName, "_metadata");
                }
                else if (acceptedFolder.Name.ToUpper().StartsWith("_METADATA") || acceptedFolder.Name.ToUpper().StartsWith("_VIEWER"))
                {//metadata, viewer folder
                    // Parent.Parent is null at the top of a drive. The resulting exception is
                    // caught and the folder is reported as invalid.
                    this.parentFolder = acceptedFolder.Parent.Parent.FullName;
                    this.mediaFolder = acceptedFolder.Parent.FullName;
                    this.viewerFolder = Path.Combine(acceptedFolder.Parent.FullName, "_viewer");
                    this.metadataFolder = Path.Combine(acceptedFolder.Parent.FullName, "_metadata");
                }
                else
                {
                    return false;
                }

                DirectoryInfo mediaDir = new DirectoryInfo(this.mediaFolder);
                DirectoryInfo viewerDir = new DirectoryInfo(this.viewerFolder);
                DirectoryInfo metadataDir = new DirectoryInfo(this.metadataFolder);
                DirectoryInfo parentDir = new DirectoryInfo(this.parentFolder);

                this.isWritable = this.GetDirectoryIsWritable(parentDir);

                //Locate Index
                DirectoryInfo[] allMediaDirs = parentDir.GetDirectories("media-??");
                foreach(DirectoryInfo archiveMediaDir in allMediaDirs)
                {
                    DirectoryInfo indexDir = new DirectoryInfo(Path.Combine(archiveMediaDir.FullName, "_index"));
                    if (indexDir.Exists)
                    {
                        DirectoryInfo datDir = new DirectoryInfo(Path.Combine(indexDir.FullName, "dat"));
                        if (datDir.Exists)
                        {
                            FileInfo[] datFiles = datDir.GetFiles();
                            // An index counts only when its dat folder holds at least two files,
                            // so an empty or one-file index is ignored.
                            if (datFiles.Length > 1)
                            {
                                this.indexFound = true;
                                this.indexFolder = indexDir.FullName;
                                break;
                            }
                        }
                    }
                }

                // The folder is valid only when all four resolved folders exist on disk.
                return mediaDir.Exists && viewerDir.Exists && metadataDir.Exists && parentDir.Exists;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Each check is cheaper than the one after it. Only the final test, creating and deleting
        /// a real file, proves write access.
        /// </summary>
        private bool GetDirectoryIsWritable(DirectoryInfo dir)
        {
            if (!dir.Exists) return false;

            FileIOPermission writePermission = new FileIOPermission(FileIOPermissionAccess.Write, dir.FullName);
            if (!SecurityManager.IsGranted(writePermission)) return false;

            if ((dir.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly) return false;

            try
            {
                // A leftover file named "000.tmp" in the folder is overwritten and then deleted.
                string tempFileName = Path.Combine(dir.FullName, "000.tmp");

                //create temp file
                FileStream tempFile = new FileStream(tempFileName, FileMode.Create);
                tempFile.Close();

                //remove temp file
                FileInfo info = new FileInfo(tempFileName);
                info.Delete();

                return true;
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region Public properties
        /// <summary>
        /// Indicate if the exported archive is containing an index that can be analysed
        /// </summary>
        public bool IndexExists { get { return this.indexFound; } }
        /// <summary>
        /// Return true if the archive parent folder is writable
        /// </summary>
        public bool IsWritable { get { return this.isWritable; } }

        /// <summary>
        /// Return true if the scanned folder or one of its children is an exported PST/MSG folder
        /// </summary>
        public bool IsValidArchive { get { return this.isValidArchive; } }

        /// <summary>
        /// Folder containing binaries(messages and attachments)
        /// </summary>
        public string MediaFolder { get { return this.mediaFolder; } }

        /// <summary>
        /// Amount of "media-##" folders found
        /// </summary>
        public int MediaFoldersCount { get; private set; }
        /// <summary>
        /// Folder containing metadata stored as xml
        /// </summary>
        public string MetadataFolder { get { return this.metadataFolder; } }

        /// <summary>
        /// Folder containing viewer web application
        /// </summary>
        public string ViewerFolder { get { return this.viewerFolder; } }

        /// <summary>
        /// Parent folder of the exported PST/MSG archive
        /// </summary>
        public string ArchiveParentFolder { get { return this.parentFolder; } }

        /// <summary>
        /// Folder containing index files
        /// </summary>
        public string IndexFolder { get { return this.indexFolder; } }

        /// <summary>
        /// Exported archive contains an update folder?
        /// </summary>
        public bool UpdateFolderExists { get; private set; }

        /// <summary>
        /// Path of the update folder
        /// </summary>
        public string UpdateFolderPath { get; private set; }

        /// <summary>
        /// Path of the incremental logs folder
        /// </summary>
        public string IncrementalLogsFolderPath { get; private set; }

        /// <summary>
        /// Incremental logs folder exists?
        /// </summary>
        public bool IncrementalLogsFolderExists { get; private set; }

        /// <summary>
        /// Update history folder path
        /// </summary>
        public string HistoriesFolderPath { get; private set; }
        
        /// <summary>
        /// Update history folder exists?
        /// </summary>
        public bool HistoriesFolderExists { get; private set; }
        #endregion
    }
}
