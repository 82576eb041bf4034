/*
 * Checks Utils.backup against a ProgramFolder: which folders each BackupType leaves out of the 7z
 * archive, that progress ends at 100, and that a Filestore backup fails without a filestore folder
 * and writes to the folder backup.ini names. Entries lists an archive's file names for comparison,
 * and Write fills the program folder with files. Both use paths relative to the current directory,
 * which ProgramFolder sets to its own folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SevenZip;
using Xunit;

namespace CourierUpdater.Tests
{
    public class BackupTests
    {
        private static List<string> Entries(string archive)
        {
            using (SevenZipExtractor extractor = new SevenZipExtractor(archive))
            {
                // Keeps only names containing a dot, which drops folder entries such as "sub" or
                // "sub/deep", and sorts them so the list can be compared with a fixed array.
                return extractor.ArchiveFileData.Select(e => e.FileName).Where(n => n.Contains(".")).OrderBy(n => n).ToList();
            }
        }

        private static void Write(params string[] paths)
        {
            foreach (string path in paths)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.WriteAllText(path, path);
            }
        }

        [Fact]
        public void BackupLeavesOutServiceFoldersAndFilestoreUnlessFull()
        {
            using (ProgramFolder pf = new ProgramFolder())
            {
                // One file in each folder the expected lists leave out, plus sub/deep/b.txt, which
                // must be kept; backup/old.7z also checks that an earlier archive is not packed
                // again.
                Write("sub/deep/b.txt", "logs/l.txt", "backup/old.7z", "tmp/t.txt", "update/u.txt", "obj/o.txt", "help/h.txt", "ServiceFiles/s.txt", "filestore/f.txt");
                List<int> percents = new List<int>();

                Assert.True(Utils.backup(pf.Dir, Path.Combine(pf.Dir, "backup"), Utils.BackupType.allServiceFilesOnly, (s, e) => percents.Add(e.PercentDone)));
                Assert.True(Utils.backup(pf.Dir, Path.Combine(pf.Dir, "backup2"), Utils.BackupType.Full, null));

                Assert.Equal(new[] { "checklist.xml", "config/settings.xml", "courier.sdf", "sub/deep/b.txt" }, Entries(Directory.GetFiles("backup", "backup_application_*.7z").Single()));
                Assert.Equal(new[] { "checklist.xml", "config/settings.xml", "courier.sdf", "filestore/f.txt", "sub/deep/b.txt" }, Entries(Directory.GetFiles("backup2", "backup_full_*.7z").Single()));
                Assert.Equal(100, percents.Last());
            }
        }

        [Fact]
        public void FilestoreBackupNeedsTheFolderAndBackupIniNamesTheDirectory()
        {
            using (ProgramFolder pf = new ProgramFolder())
            {
                File.WriteAllText("backup.ini", "CompressionLevel=Ultra\r\nBackupDir=" + Path.Combine(pf.Dir, "elsewhere") + "\r\nMultiThread=0\r\n");

                // The failed run must still leave an empty elsewhere folder, since GetFiles on a
                // missing folder throws DirectoryNotFoundException.
                Assert.False(Utils.backup(pf.Dir, Path.Combine(pf.Dir, "backup"), Utils.BackupType.Filestore, null));
                Assert.Empty(Directory.GetFiles("elsewhere"));

                Write("filestore/a/f.txt");
                Assert.True(Utils.backup(pf.Dir, Path.Combine(pf.Dir, "backup"), Utils.BackupType.Filestore, null));
                Assert.Equal(new[] { "filestore/a/f.txt" }, Entries(Directory.GetFiles("elsewhere", "backup_filestore_*.7z").Single()));
                Assert.False(Directory.Exists("backup"));
                // backup.ini was closed after reading.
                File.OpenWrite("backup.ini").Dispose();
            }
        }
    }
}
