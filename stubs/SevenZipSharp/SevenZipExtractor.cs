// A replacement for SevenZipSharp, which is not served as a package. It keeps the members that the
// launcher calls and hands the extraction to SharpCompress, so no native 7z library is needed.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;

namespace SevenZip
{
    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(byte percentDone)
        {
            PercentDone = percentDone;
        }

        public byte PercentDone { get; private set; }
    }

    /// <summary>
    /// The stub's SetLibraryPath ignores its argument, whereas SevenZipSharp uses that path to load
    /// the native 7z library.
    /// </summary>
    public abstract class SevenZipBase
    {
        /// <summary>
        /// SharpCompress does the work, so there is no native library to load
        /// </summary>
        public static void SetLibraryPath(string libraryPath)
        {
        }
    }

    public class SevenZipExtractor : SevenZipBase
    {
        string _archive;

        public event EventHandler<ProgressEventArgs> Extracting;
        public event EventHandler<EventArgs> ExtractionFinished;

        public SevenZipExtractor(string archive)
        {
            _archive = archive;
        }

        /// <summary>
        /// Extracts every entry on a background thread, keeping folder paths and overwriting files.
        /// ExtractionFinished is raised at the end, also when the extraction fails.
        /// </summary>
        public void BeginExtractArchive(string folder)
        {
            Thread worker = new Thread(() =>
            {
                try
                {
                    Directory.CreateDirectory(folder);
                    using (IArchive archive = SevenZipArchive.Open(_archive))
                    {
                        var entries = archive.Entries.Where(entry => !entry.IsDirectory).ToList();
                        ExtractionOptions options = new ExtractionOptions { ExtractFullPath = true, Overwrite = true };
                        for (int i = 0; i < entries.Count; i++)
                        {
                            entries[i].WriteToDirectory(folder, options);
                            if (Extracting != null)
                                Extracting(this, new ProgressEventArgs((byte)((i + 1) * 100 / entries.Count)));
                        }
                    }
                }
                catch (Exception)
                {
                    // The caller only waits for ExtractionFinished, so a failure must not end the process
                }
                finally
                {
                    if (ExtractionFinished != null)
                        ExtractionFinished(this, EventArgs.Empty);
                }
            });
            worker.IsBackground = true;
            worker.Start();
        }
    }
}
