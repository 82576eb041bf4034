// Stand-in for SevenZipSharp's SevenZipCompressor: writes a 7z archive with Debian's 7zz.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SevenZip
{
    public enum CompressionLevel
    {
        None,
        Fast,
        Low,
        Normal,
        High,
        Ultra
    }

    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(int percentDone)
        {
            PercentDone = percentDone;
        }

        public int PercentDone { get; private set; }
    }

    public class SevenZipCompressor
    {
        // 7zz's -mx level for each CompressionLevel, in the enum's order.
        private static readonly int[] Levels = { 0, 1, 3, 5, 7, 9 };

        public CompressionLevel CompressionLevel { get; set; }
        public bool PreserveDirectoryRoot { get; set; }
        public Dictionary<string, string> CustomParameters { get; private set; }

        public event EventHandler<ProgressEventArgs> Compressing;

        public SevenZipCompressor()
        {
            CompressionLevel = CompressionLevel.Normal;
            CustomParameters = new Dictionary<string, string>();
        }

        /// <summary>
        /// 7zz needs no library; the path of 7z.dll is not used.
        /// </summary>
        public static void SetLibraryPath(string libraryPath)
        {
        }

        /// <summary>
        /// Stores each file under its entry name (the key). 7zz names an entry after the path it is
        /// given, so the entry names, relative to the current folder, are what it is handed.
        /// </summary>
        public void CompressFileDictionary(Dictionary<string, string> fileDictionary, string archiveName)
        {
            string listFile = Path.GetTempFileName();
            try
            {
                StringBuilder list = new StringBuilder();
                foreach (string entryName in fileDictionary.Keys)
                {
                    list.Append(entryName.Replace('\\', '/')).Append('\n');
                }
                File.WriteAllText(listFile, list.ToString(), new UTF8Encoding(false));
                StringBuilder args = new StringBuilder("a -t7z -bsp1 -scsUTF-8 -mx" + Levels[(int)CompressionLevel]);
                foreach (KeyValuePair<string, string> parameter in CustomParameters)
                {
                    args.Append(" -m" + parameter.Key + "=" + parameter.Value);
                }
                args.Append(" " + SevenZipProcess.Quote(archiveName) + " @" + SevenZipProcess.Quote(listFile));
                int lastPercent = -1;
                SevenZipProcess.Run(args.ToString(), (line, percent) =>
                {
                    if (percent != lastPercent && Compressing != null)
                    {
                        lastPercent = percent;
                        Compressing(this, new ProgressEventArgs(percent));
                    }
                });
                // 7zz stops reporting short of 100% once the archive is written.
                if (lastPercent != 100 && Compressing != null)
                {
                    Compressing(this, new ProgressEventArgs(100));
                }
            }
            finally
            {
                File.Delete(listFile);
            }
        }
    }
}
