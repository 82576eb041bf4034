// Stand-in for SevenZipSharp's SevenZipExtractor: lists and unpacks an archive with Debian's 7zz.
using System;
using System.Collections.Generic;

namespace SevenZip
{
    /// <summary>
    /// Only FileName is set in this stub; SevenZipSharp's ArchiveFileInfo also gives size, times
    /// and whether the entry is a folder.
    /// </summary>
    public struct ArchiveFileInfo
    {
        public string FileName { get; set; }
    }

    public class FileInfoEventArgs : EventArgs
    {
        public FileInfoEventArgs(ArchiveFileInfo fileInfo, int percentDone)
        {
            FileInfo = fileInfo;
            PercentDone = percentDone;
        }

        public ArchiveFileInfo FileInfo { get; private set; }
        public int PercentDone { get; private set; }
    }

    public class SevenZipExtractor : IDisposable
    {
        private readonly string archiveFullName;
        private List<ArchiveFileInfo> archiveFileData;

        public event EventHandler<FileInfoEventArgs> FileExtractionStarted;

        public SevenZipExtractor(string archiveFullName)
        {
            this.archiveFullName = archiveFullName;
        }

        /// <summary>
        /// The entries, as "7zz l -slt" lists them after its archive header.
        /// </summary>
        public IList<ArchiveFileInfo> ArchiveFileData
        {
            get
            {
                if (archiveFileData == null)
                {
                    List<ArchiveFileInfo> entries = new List<ArchiveFileInfo>();
                    bool inEntries = false;
                    SevenZipProcess.Run("l -slt " + SevenZipProcess.Quote(archiveFullName), (line, percent) =>
                    {
                        if (line == "----------")
                        {
                            inEntries = true;
                        }
                        else if (inEntries && line.StartsWith("Path = "))
                        {
                            entries.Add(new ArchiveFileInfo { FileName = line.Substring(7) });
                        }
                    });
                    archiveFileData = entries;
                }
                return archiveFileData.AsReadOnly();
            }
        }

        public void ExtractArchive(string directory)
        {
            SevenZipProcess.Run("x -y -bb1 -bsp1 -o" + SevenZipProcess.Quote(directory) + " " + SevenZipProcess.Quote(archiveFullName), (line, percent) =>
            {
                if (line.StartsWith("- ") && FileExtractionStarted != null)
                {
                    FileExtractionStarted(this, new FileInfoEventArgs(new ArchiveFileInfo { FileName = line.Substring(2) }, percent));
                }
            });
        }

        /// <summary>
        /// This is empty here because no library handle is held; SevenZipSharp's Dispose releases
        /// the archive it opened.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
