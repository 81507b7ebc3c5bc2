/*
 * Tests that build small archives on disk and check the cleaner, its folder helper, the index
 * fields reader and the utility conversions. NewArchive lays out the media, metadata, index and
 * update folders, with an index built on 2024-03-01 10:00. AddLog and AddHistory add timestamped
 * entries under update. Most tests then run the cleaner and compare what Remaining lists in
 * update/logs or update/history. Which entries survive depends on their stamp, on the index build
 * date and on the mailbox export date.
 */
namespace Evveto.A2Go.SupportFilesCleaner.Tests
{
    #region References
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Xunit;
    #endregion

    /// <summary>
    /// Each test builds its own archive in a temporary folder. The tests stay in one class because
    /// they share the XmlDoc singleton, and xunit runs the tests of one class one at a time.
    /// </summary>
    public class FilesCleanerTests : IDisposable
    {
        /// <summary>
        /// xunit creates a new class instance for each test, so each test gets its own random
        /// folder under the temp path.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public void Dispose()
        {
            // The tree is deleted recursively; the check covers tests that never create the
            // folder, such as the pure conversion tests.
            if (Directory.Exists(this.root)) Directory.Delete(this.root, true);
        }

        /// <summary>
        /// The defaults give an export on 2024-03-05, after the index build date, and two .dat
        /// files; tests change these to move the export before the build or to leave a single .dat
        /// file.
        /// </summary>
        private string NewArchive(string exported = "2024-03-05T12:00:00", int datFiles = 2)
        {
            string media = Path.Combine(this.root, "media-01");
            Directory.CreateDirectory(Path.Combine(media, "_viewer"));
            Directory.CreateDirectory(Path.Combine(media, "_metadata"));
            Directory.CreateDirectory(Path.Combine(media, "_index", "dat"));
            Directory.CreateDirectory(Path.Combine(media, "_index", "inf"));
            Directory.CreateDirectory(Path.Combine(this.root, "update", "logs"));
            Directory.CreateDirectory(Path.Combine(this.root, "update", "history"));
            File.WriteAllText(Path.Combine(this.root, "box-log.txt"), "export\n");
            // Only the first folder element carries an export date; the second has none.
            File.WriteAllText(Path.Combine(media, "_metadata", "mailbox.xml"),
                string.Format("<mailbox><folder exported=\"{0}\"/><folder/></mailbox>", exported));
            for (int i = 0; i < datFiles; i++)
                File.WriteAllText(Path.Combine(media, "_index", "dat", i + ".dat"), "x");
            // The field list repeats Project so the reader test can check that duplicates come
            // back once.
            File.WriteAllText(Path.Combine(media, "_index", "inf", "fields.xml"),
                "<custom-fields built-on=\"2024-03-01T10:00:00\" built-with=\"Indexer, Version=2.1.0.5, Culture=neutral\">" +
                "<custom-field name=\"Project\"/><custom-field name=\"Project\"/><custom-field name=\"Client\"/></custom-fields>");
            return this.root;
        }

        /// <summary>
        /// Each log adds three files: an xml whose archive-start holds the stamp, a 1500-byte txt,
        /// and a 2048-byte part.dat nested in a folder named after the stamp.
        /// </summary>
        private void AddLog(string stamp)
        {
            string logs = Path.Combine(this.root, "update", "logs");
            File.WriteAllText(Path.Combine(logs, stamp + ".xml"), string.Format(
                "<ProgressArchiveInfo><account><archive-start>{0}</archive-start></account></ProgressArchiveInfo>", stamp));
            File.WriteAllBytes(Path.Combine(logs, stamp + ".txt"), new byte[1500]);
            Directory.CreateDirectory(Path.Combine(logs, stamp, "sub"));
            File.WriteAllBytes(Path.Combine(logs, stamp, "sub", "part.dat"), new byte[2048]);
        }

        /// <summary>
        /// Each history adds two files: the stamp's xml and a 900-byte data.bin in a folder with
        /// the same name.
        /// </summary>
        private void AddHistory(string stamp)
        {
            string history = Path.Combine(this.root, "update", "history");
            File.WriteAllText(Path.Combine(history, stamp + ".xml"), "<history/>");
            Directory.CreateDirectory(Path.Combine(history, stamp));
            File.WriteAllBytes(Path.Combine(history, stamp, "data.bin"), new byte[900]);
        }

        private static FilesCleaner Clean(string folder, bool logs, bool histories, bool appendLog = false)
        {
            FilesCleaner cleaner = new FilesCleaner(folder, logs, histories, false, appendLog, string.Empty, null, null);
            cleaner.Execute();
            return cleaner;
        }

        /// <summary>
        /// Sorted names let tests compare against fixed arrays; a missing folder gives an empty
        /// array instead of an exception.
        /// </summary>
        private string[] Remaining(string folder)
        {
            string path = Path.Combine(this.root, "update", folder);
            return Directory.Exists(path)
                ? Directory.GetFileSystemEntries(path).Select(Path.GetFileName).OrderBy(n => n).ToArray()
                : new string[0];
        }

        [Fact]
        public void FolderHelperResolvesTheSameArchiveFromEachOfItsFolders()
        {
            string archive = this.NewArchive();
            string media = Path.Combine(archive, "media-01");

            // The archive root, the media folder and two of its subfolders must all resolve to the
            // same paths.
            foreach (string folder in new[] { archive, media, Path.Combine(media, "_metadata"), Path.Combine(media, "_viewer") })
            {
                ArchiveFolderHelper helper = new ArchiveFolderHelper(folder);
                Assert.True(helper.IsValidArchive, folder);
                Assert.Equal(archive, helper.ArchiveParentFolder);
                Assert.Equal(media, helper.MediaFolder);
                Assert.Equal(Path.Combine(media, "_metadata"), helper.MetadataFolder);
                Assert.Equal(Path.Combine(media, "_viewer"), helper.ViewerFolder);
                Assert.Equal(Path.Combine(archive, "update", "logs"), helper.IncrementalLogsFolderPath);
            }

            // update lies under the root but is not expected to identify an archive.
            Assert.False(new ArchiveFolderHelper(Path.Combine(archive, "update")).IsValidArchive);
        }

        [Fact]
        public void CleanupLogsDeletesEveryLogButTheNewestWithItsFilesAndFolder()
        {
            string archive = this.NewArchive();
            // The stamps are added out of order, so the survivor must be the newest by stamp,
            // 20240301T100000, not the last one written.
            this.AddLog("20240101T100000");
            this.AddLog("20240301T100000");
            this.AddLog("20240201T100000");

            Clean(archive, true, false);

            Assert.Equal(new[] { "20240301T100000", "20240301T100000.txt", "20240301T100000.xml" }, this.Remaining("logs"));
        }

        [Fact]
        public void CleanupLogsOnlyLeavesTheHistoryDataInPlace()
        {
            string archive = this.NewArchive();
            this.AddLog("20240101T100000");
            this.AddLog("20240201T100000");
            // This is a history folder without an xml file; the histories flag is off, so it must
            // stay.
            Directory.CreateDirectory(Path.Combine(archive, "update", "history", "20240301T100000"));
            File.WriteAllText(Path.Combine(archive, "update", "history", "20240301T100000", "data.bin"), "x");

            Clean(archive, true, false);

            Assert.True(File.Exists(Path.Combine(archive, "update", "history", "20240301T100000", "data.bin")));
            // Two logs make six entries; removing the older log's xml, txt and folder leaves
            // three.
            Assert.Equal(3, this.Remaining("logs").Length);
        }

        [Fact]
        public void CleanupHistoriesKeepsThoseNewerThanTheIndexWhenExportedAfterIt()
        {
            string archive = this.NewArchive();
            // 20240210 predates the index build of 2024-03-01 10:00 and is removed; 20240302 comes
            // after it and, with the export on 2024-03-05, is kept.
            this.AddHistory("20240210T100000");
            this.AddHistory("20240302T100000");

            Clean(archive, false, true);

            Assert.Equal(new[] { "20240302T100000", "20240302T100000.xml" }, this.Remaining("history"));
        }

        [Fact]
        public void CleanupHistoriesKeepsTheFolderWhileDataIsLeftInIt()
        {
            string archive = this.NewArchive();
            this.AddHistory("20240210T100000");
            // This folder has data but no xml beside it, and its data.bin is expected to survive
            // the cleanup.
            Directory.CreateDirectory(Path.Combine(archive, "update", "history", "20240301T100000"));
            File.WriteAllText(Path.Combine(archive, "update", "history", "20240301T100000", "data.bin"), "x");

            Clean(archive, false, true);

            Assert.True(File.Exists(Path.Combine(archive, "update", "history", "20240301T100000", "data.bin")));
        }

        /// <summary>
        /// In the first row, 20240301T100000 equals the build time and goes while 20240302 stays.
        /// An export on 2024-02-20, before the build, removes both, and so does a single .dat file.
        /// </summary>
        [Theory]
        [InlineData("2024-03-05T12:00:00", 2, new[] { "20240302T100000", "20240302T100000.xml" })]
        [InlineData("2024-02-20T12:00:00", 2, new string[0])]
        [InlineData("2024-03-05T12:00:00", 1, new string[0])]
        public void CleanupHistoriesDeletesAtTheIndexDateAndAllWithoutAnIndexNeedingThem(string exported, int datFiles, string[] expected)
        {
            string archive = this.NewArchive(exported, datFiles: datFiles);
            this.AddHistory("20240301T100000");
            this.AddHistory("20240302T100000");

            Clean(archive, false, true);

            Assert.Equal(expected, this.Remaining("history"));
        }

        [Fact]
        public void AppendLogWritesTheSummaryToTheArchiveLog()
        {
            string archive = this.NewArchive();
            this.AddLog("20240101T100000");
            this.AddLog("20240201T100000");

            // Passing the media folder checks that the archive log is found from below the root.
            // The older log's xml, txt and part.dat give the 3 deleted files.
            Clean(Path.Combine(archive, "media-01"), true, false, true);

            string[] lines = File.ReadAllLines(Path.Combine(archive, "box-log.txt"));
            // The existing line must stay first, so the summary is appended; its header is
            // expected on the fourth line.
            Assert.Equal("export", lines[0]);
            Assert.Contains("Support files cleanup information", lines[3]);
            Assert.Contains(lines, l => l.EndsWith("\tTotal deleted files: 3"));
        }

        [Fact]
        public void EventsReportEachDeletedFileAndTheTotals()
        {
            string archive = this.NewArchive();
            this.AddLog("20240101T100000");
            this.AddLog("20240201T100000");
            this.AddHistory("20240210T100000");
            List<string> messages = new List<string>();
            ItemProcessEvent end = null;
            // Logs and histories both run here: the older log gives 3 files and 20240210 gives 2,
            // five in all.
            FilesCleaner cleaner = new FilesCleaner(archive, true, true, false, false, string.Empty, null, null);
            cleaner.BeginProcess += (s, e) => messages.Add("begin");
            cleaner.ItemProcess += (s, e) => messages.Add(e.Message);
            cleaner.EndProcess += (s, e) => end = e;

            cleaner.Execute();

            // There is a single begin, then one ItemProcess message per deleted file with a
            // running count.
            Assert.Equal(new[] { "begin", "Files deleted: 1", "Files deleted: 2", "Files deleted: 3", "Files deleted: 4", "Files deleted: 5" }, messages);
            Assert.Equal(5, cleaner.TotalFilesDeleted);
            // 3 equals the sum of each file's size in whole kilobytes (1500 bytes gives 1, 2048
            // gives 2, the rest 0), while all the bytes together come to about 4.5 KB.
            Assert.Equal(3, cleaner.TotalDeletedFilesSizeKB);
            Assert.Equal("Cleanup completed. Files deleted: 5, deleted files size: 3 KB", end.Message);
            Assert.False(end.ReviewRequired);
            Assert.Equal(string.Empty, cleaner.ErrorMessage);
        }

        [Fact]
        public void InvalidFolderEndsAsNotValidForReview()
        {
            // This is an empty folder with none of the archive layout.
            Directory.CreateDirectory(this.root);
            ItemProcessEvent end = null;
            FilesCleaner cleaner = new FilesCleaner(this.root, true, true, false, false, string.Empty, null, null);
            cleaner.EndProcess += (s, e) => end = e;

            cleaner.Execute();

            Assert.Equal("Cleanup completed. Archive not valid.", end.Message);
            // An invalid archive asks for review instead of ending with file totals.
            Assert.True(end.ReviewRequired);
        }

        [Fact]
        public void MalformedMailboxLeavesItsExceptionInErrorMessage()
        {
            string archive = this.NewArchive();
            // The root element is never closed, so the file is not well-formed XML.
            File.WriteAllText(Path.Combine(archive, "media-01", "_metadata", "mailbox.xml"), "<mailbox>");

            FilesCleaner cleaner = Clean(archive, true, true);

            // The exception does not escape Execute; its text, including the type name, ends up in
            // ErrorMessage.
            Assert.Contains("XmlException", cleaner.ErrorMessage);
        }

        [Fact]
        public void IsoToDateTimeReadsBothFormsAndEmpty()
        {
            DateTime expected = new DateTime(2024, 3, 5, 14, 7, 9);
            Assert.Equal(expected, FilesCleanerUtilities.IsoToDateTime("2024-03-05T14:07:09"));
            // The basic form without separators must give the same value as the extended form.
            Assert.Equal(expected, FilesCleanerUtilities.IsoToDateTime("20240305T140709"));
            // Empty input maps to DateTime.MinValue rather than throwing.
            Assert.Equal(DateTime.MinValue, FilesCleanerUtilities.IsoToDateTime(string.Empty));
        }

        /// <summary>
        /// Values below 1024 stay in bytes, and 1536 / 1024 gives 1.5 KB; 2^41 bytes is 2048 GB, so
        /// no unit above GB is expected.
        /// </summary>
        [Theory]
        [InlineData(1023, "1023 B")]
        [InlineData(1536, "1.5 KB")]
        [InlineData(2199023255552, "2048 GB")]
        public void GetFormattedSizeFromBytesScalesUpToGigabytes(double bytes, string expected)
        {
            Assert.Equal(expected, FilesCleanerUtilities.GetFormattedSizeFromBytes(bytes));
        }

        [Fact]
        public void FieldsFileGivesBuildDateVersionAndEachCustomFieldOnce()
        {
            string archive = this.NewArchive();

            // The reader is given the _index folder and is expected to find inf/fields.xml below
            // it.
            IndexFieldsFileReader reader = new IndexFieldsFileReader(Path.Combine(archive, "media-01", "_index"));

            Assert.True(reader.FileLoaded);
            Assert.Equal(new DateTime(2024, 3, 1, 10, 0, 0), reader.BuiltDate);
            // The version is read from the Version= part of built-with.
            Assert.Equal(new Version(2, 1, 0, 5), reader.IndexerVersion);
            // Project appears twice in the file but once here, in first-seen order.
            Assert.Equal(new[] { "Project", "Client" }, reader.CustomFields);
        }
    }
}
