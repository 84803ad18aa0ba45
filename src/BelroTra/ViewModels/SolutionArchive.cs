/*
 * Ties one solution location to a single FileStream that is opened lazily, then kept open and
 * reused for every later load and save until Dispose closes it. Load parses the stream as XML and
 * hands it to SolutionDocument.Create; Save writes the document's XML back and clears its dirty
 * flag on success. A successful load or save records the location and solution in the options'
 * recent lists. IO failures are logged and reported in a message box rather than thrown.
 */
using System;
using WpfFramework.Utilities;
using System.IO;
using System.Windows;
using System.Xml.Linq;

namespace BelroTra.ViewModels
{
    internal sealed class SolutionArchive : IDisposable
    {
        public SolutionArchive(string locationPath, string name)
            : this(new SolutionInfo(locationPath, name))
        {
        }

        public SolutionArchive(string solutionPath)
            : this(new SolutionInfo(solutionPath))
        {
        }

        public SolutionArchive(AppFolderPath solutionFile)
            : this(new SolutionInfo(solutionFile))
        {
        }

        public SolutionArchive(SolutionInfo info)
        {
            Info = info;
        }

        public SolutionInfo Info { get; }

        ~SolutionArchive()
            => Dispose(false);

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!disposed_)
            {
                if (stream_ is not null)
                {
                    stream_.Dispose();
                    stream_ = null;
                }

                disposed_ = true;
            }
        }

        /// <summary>
        /// Returns the shared stream positioned at its start, or null when an already open stream
        /// could not be rewound; callers treat null as a failed load or save.
        /// </summary>
        private FileStream GetStream(bool truncate = false)
        {
            if (disposed_)
                throw new ObjectDisposedException(nameof(SolutionArchive));

            // First use opens the file through Info, passing truncate on so a save can start from
            // an empty file.
            if (stream_ is null)
            {
                stream_ = Info.CreateStream(truncate);
                return stream_;
            }

            try
            {
                stream_.Seek(0, SeekOrigin.Begin);

                // Needed on save: without it, XML shorter than the previous contents would leave
                // old trailing bytes after the new root element.
                if (truncate)
                    stream_.SetLength(0);

                return stream_;
            }
            catch (IOException e)
            {
                AppLog.Append("Error re-opening solution");
                AppLog.Append("=> " + e.Message);

                // Dropping the broken stream lets the next GetStream call open a fresh one through
                // Info.CreateStream.
                if (stream_ is not null)
                {
                    stream_.Dispose();
                    stream_ = null;
                }

                return null;
            }
        }

        public SolutionDocument Load(OptionsViewModel options)
        {
            var loaded = LoadInternal(options);

            if (loaded is not null)
                LogSolutionOperation(options);

            return loaded;
        }

        /// <summary>
        /// Goes down the same path as a new-solution save, so it shows the save error box when Info
        /// already points at an existing solution.
        /// </summary>
        public void SaveCloneAssets(SolutionDocument solution, SolutionArchive a)
        {
            Save(solution, true);
        }

        public void Save(SolutionDocument solution, bool createNewSolution = false)
        {
            // A normal save writes only a dirty document, and clears the flag only after the write
            // succeeded, so a failed save leaves it dirty for a retry.
            if (!createNewSolution)
            {
                if (solution.IsDirty && SaveInternal(solution))
                {
                    solution.ClearIsDirty();
                    LogSolutionOperation(solution.Options);
                }
            }
            else if (!Info.SolutionExists)
            {
                // Creating a new solution skips the dirty check, so the document is written even
                // if unchanged.
                if (SaveInternal(solution))
                    LogSolutionOperation(solution.Options);
            }
            else
            {
                AppLog.Append("Error saving solution");
                AppLog.Append("=> Solution already exists.");

                ShowSaveErrorMessageBox();
            }
        }

        private void LogSolutionOperation(OptionsViewModel options)
        {
            var location = Info.Location;

            options.AddRecentLocation(location);
            options.AddRecentSolution(Info);
        }

        private SolutionDocument LoadInternal(OptionsViewModel options)
        {
            try
            {
                var stream = GetStream();

                if (stream is null)
                {
                    ShowLoadErrorMessageBox();
                    return null;
                }

                // Loading does not truncate; the stream was rewound, so a reload reads the whole
                // file again.
                var element = XElement.Load(stream);

                return SolutionDocument.Create(this, options, element);
            }
            catch (IOException e)
            {
                AppLog.Append("Error loading solution");
                AppLog.Append("=> " + e.Message);

                ShowLoadErrorMessageBox();

                return null;
            }
        }

        private static void ShowLoadErrorMessageBox()
        {
            const string caption = "BelroTra™.NET";

            MessageBox.Show("An unexpected error occured when loading solution.", caption,
                MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private bool SaveInternal(SolutionDocument solution)
        {
            try
            {
                var stream = GetStream(true);

                if (stream is not null)
                {
                    // Lets every node that asked for it push pending state into the XML model
                    // before the model is serialised.
                    solution.PreWriteNotification();
                    solution.GetXElement().Save(stream);
                    return true;
                }

                ShowSaveErrorMessageBox();
                return false;
            }
            catch (IOException e)
            {
                AppLog.Append("Error saving solution");
                AppLog.Append("=> " + e.Message);

                ShowSaveErrorMessageBox();

                return false;
            }
        }

        public static void ShowSaveErrorMessageBox()
        {
            const string caption = "BelroTra™.NET";

            MessageBox.Show(
                "An unexpected error occured when saving solution. All or part of your changes have not been saved successfully.",
                caption,
                MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private bool disposed_;
        private FileStream stream_;
    }
}
