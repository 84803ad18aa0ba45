/*
 * Main window view model driving startup, licensing, the dashboard and the open solution. The
 * constructor parses command-line options, may warn about a cluttered program folder, ensures the
 * Solutions folder, computes the device id and licence state, sets up the driver library,
 * optionally loads a solution, then builds the section groups and picks the first selected
 * section. Sections are told through callbacks when the dashboard opens or closes, the solution or
 * its dirty state changes, or the licence is activated. The window title follows the solution's
 * name and dirty state.
 */
using DeviceId;
using Microsoft.Extensions.ObjectPool;
using BelroTra.Dashboard.ViewModels;
using BelroTra.Installer;
using CommandLine;
using Scripting.DeviceDrivers;
using BelroTra.ViewModels;
using BelroTra.ViewModels.Devices;
using RestSharp;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfFramework.Mvvm;
using WpfFramework.Utilities;

namespace BelroTra
{
    internal class MainViewModel : ObservableObject
    {
        private const string AppName = "BelroTra™.NET";

        private readonly string deviceId_;
        private readonly LicenceMgmtSection licenceMngtSection_;

        private bool dashboardOpen_ = false;
        private bool dashboardHighlighted_ = false;
        private SectionBase selectedSection_;
        private SectionBase? previousSection_;

        private SolutionDocument? solution_ = null;

        /// <summary>
        /// Matches only a body that is exactly {"valid":true} or {"valid":false}; any whitespace or
        /// extra field makes the match fail.
        /// </summary>
        private static readonly Regex activateLicenceResponsePattern_ = new("^\\{\"valid\":(?'result'true|false)\\}$");

        public string Title { get; private set; } = AppName;

        [DllImport("kernel32.dll")] public static extern bool AttachConsole(int dwProcessId);

        public MainViewModel()
        {
            // -1 attaches to the parent process's console, so parser help and error text reaches
            // the terminal that launched the program.
            AttachConsole(-1);

            // The first element of GetCommandLineArgs is the program path, hence Skip(1).
            var options = CommandLine.Parser.Default.ParseArguments<CommandLineOptions>(Environment.GetCommandLineArgs().Skip(1));

            // Any parse error, including a help or version request which the parser reports as an
            // error, ends the process with code 0 after the default parser has printed its text.
            options.WithNotParsed(errors =>
            {
                Environment.Exit(0);
            });

            var commandOptions = options.Value;

            try
            {
                string path = Environment.ProcessPath;
                // The prompt appears only when the ".beacon2" file beside the executable is
                // missing and the executable's folder holds more than one entry; the executable
                // counts as one, so a folder with only it gives 1 and no prompt, while the
                // executable plus one DLL gives 2.
                if (File.Exists(path + ".beacon2") == false)
                {
                    string exeDir = Path.GetDirectoryName(path);
                    if (exeDir != null)
                    {
                        int files = Directory.EnumerateFiles(exeDir, "*", SearchOption.TopDirectoryOnly).Count();
                        int subFolders = Directory.EnumerateDirectories(exeDir, "*", SearchOption.TopDirectoryOnly).Count();
                        if (files + subFolders > 1)
                        {
                            var w = new Window()
                            {
                                AllowsTransparency = true,
                                ShowInTaskbar = false,
                                Background = System.Windows.Media.Brushes.Transparent,
                                WindowStyle = WindowStyle.None
                            };
                            w.Show();
                            var result = MessageBox.Show(w, "It look's like you are running BelroTra® for the first time, even though it is a portable application it is recommended you run in a new empty folder as further tools need to downloaded. Click Yes to close now, or No to ignore (not recommended).", AppName, MessageBoxButton.YesNo, MessageBoxImage.Warning);
                            w.Close();
                            if (result == MessageBoxResult.Yes)
                            {
                                Environment.Exit(0);
                                return;
                            }
                        }
                    }
                }
            }
            catch { }

            Installer = new();

            string slnFolder = AppFolder.JoinPath("Solutions");
            // An IOException while creating the Solutions folder is logged and startup continues
            // without it.
            try
            {
                if (!Directory.Exists(slnFolder))
                {
                    Directory.CreateDirectory(slnFolder);
                }
            }
            catch (IOException ex)
            {
                AppLog.Append("Error creating default directories");
                AppLog.Append("=> " + ex.Message);
            }

            Options = new OptionsViewModel();
            // The device id is built from the Windows device id component and its string form is
            // compared with the licensed ids stored in options.
            var devideIdCreator = new DeviceIdBuilder();
            devideIdCreator.OnWindows(windows =>
            {
                windows.AddWindowsDeviceId();
            });

            deviceId_ = devideIdCreator.ToString();

            LicenceActivated = Options.ContainsLicensedDeviceId(deviceId_);

            // Either flag switches the library to development mode and marks the user as a driver
            // developer; only CloneDrivers is passed on as the clone request.
            bool developerDrivers = commandOptions.CloneDrivers || commandOptions.DevDrivers;
            if (developerDrivers)
            {
                Options.DriverDeveloper = true;
            }

            var driverLibrary = DeviceDriverLibrary.Create(developerDrivers ? LibraryMode.Development : LibraryMode.Standard, commandOptions.CloneDrivers);
            // The user drivers folder is pushed as an extra driver source after the library is
            // created.
            driverLibrary.PushDriverSource(AppFolder.JoinPath("User Drivers"));

            string? inputFile = commandOptions.SolutionPath;

            // A solution from the command line opens only once licensed; its devices container adds
            // its folder as a driver source while it loads.
            if (LicenceActivated && inputFile != null)
            {
                var archive = new SolutionArchive(inputFile);
                // Load returns null on failure, in which case the archive is disposed here; on
                // success the archive is left open.
                solution_ = archive.Load(Options);
                if (solution_ != null)
                {
                    solution_.PropertyChanged += Solution_PropertyChanged;

                    dashboardOpen_ = false;
                    Title = BuildTitle(solution_);
                }
                else
                {
                    archive.Dispose();
                }
            }

            // The dashboard starts open exactly when no solution was loaded from the command line.
            dashboardOpen_ = solution_ == null;

            // The section properties are assigned inside the initializers, so NewSolutionSection,
            // OpenSolutionSection and InstallerSection are set once SectionGroups is built.
            SectionGroups = new SectionGroup[]
            {
                new(NewSolutionSection = new NewSolutionSection(this)),
                new(OpenSolutionSection = new OpenSolutionSection(this), new CloseSolutionSection(this), new SaveSolutionSection(this), new SaveSolutionAsSection(this)),
                new(new NebulaMeshSection(this)),
                new(new MessageLogSection(this), new TestSection(this, "Options"), licenceMngtSection_ = new LicenceMgmtSection(this), InstallerSection = new InstallerSection(this)),
                new(new ExitSection(this))
            };

            // Unlicensed users land on the licence section; licensed users get New when no recent
            // solutions exist, otherwise Open.
            if (!LicenceActivated)
            {
                selectedSection_ = licenceMngtSection_;
            }
            else if (Options.RecentSolutions.Count == 0)
            {
                selectedSection_ = NewSolutionSection;
            }
            else
            {
                selectedSection_ = OpenSolutionSection;
            }

            selectedSection_.IsSelected = true;

            // The field is set directly so no change notification is raised during construction.
            dashboardHighlighted_ = SectionGroups.SelectMany(group => group.Sections).Any(section => section.IsHighlighted);

            // Runs last, after SectionGroups and every section property exist.
            Installer.LinkMainViewModel(this);
        }

        public InstallerViewModel Installer { get; }
        public InstallerSection InstallerSection { get; }
        public IRCaptureComponent IRCapture => IRCaptureComponent.Instance;

        public bool LicenceActivated { get; private set; }

        /// <summary>
        /// Returns true at once when already activated; on success the device id is stored in
        /// options so later starts find it, then each group is told.
        /// </summary>
        public bool ActivateLicence(string emailAddress, string licenceCode)
        {
            if (LicenceActivated)
            {
                return true;
            }

            if (!TryActivateLicence(emailAddress, licenceCode))
            {
                return false;
            }

            LicenceActivated = true;
            RaisePropertyChanged(nameof(LicenceActivated));
            Options.AddLicensedDeviceId(deviceId_);

            foreach (var group in SectionGroups)
            {
                group.OnLicenceActivated();
            }

            return true;
        }

        private static bool TryActivateLicence(string emailAddress, string licenceCode)
        {
            try
            {
                // The wait cursor stays locked until the using scope ends, covering the whole
                // synchronous request and read.
                using var _ = WaitCursor.EnableAndLock();
                using var client = new HttpClient();
                using var request = new HttpRequestMessage(HttpMethod.Get, "https://licensing.example/api/service/nebula_sdk/validate/" + emailAddress + "/" + licenceCode);
                // Send is synchronous, so the calling thread waits for the reply.
                using var response = client.Send(request);
                using var reader = new StreamReader(response.Content.ReadAsStream());

                string line = reader.ReadToEnd();
                var match = activateLicenceResponsePattern_.Match(line);

                // Only an exact {"valid":true} body activates; a false answer, any other body and
                // any exception all give false.
                return match.Success && match.Groups["result"].Value == "true";
            }
            catch
            {
                return false;
            }
        }

        public bool DashboardOpen
        {
            get => dashboardOpen_;
            set
            {
                // Sections are notified only when the value actually changes; opening the
                // dashboard also forces a garbage collection.
                if (this.UpdateProperty(ref dashboardOpen_, value, nameof(DashboardOpen)))
                {
                    foreach (var section in SectionGroups.SelectMany(g => g.Sections))
                    {
                        section.OnDashboardOpenChanged(value);
                    }

                    if (value)
                    {
                        GC.Collect();
                    }
                }
            }
        }

        public bool DashboardHighlighted
        {
            get => dashboardHighlighted_;
            private set
            {
                if (value != dashboardHighlighted_)
                {
                    dashboardHighlighted_ = value;
                    RaisePropertyChanged(nameof(DashboardHighlighted));
                }
            }
        }

        /// <summary>
        /// Recomputes from scratch: true when any section in any group is highlighted; the setter
        /// raises a notification only when the result differs.
        /// </summary>
        public void UpdateDashboardHighlighted()
        {
            DashboardHighlighted = SectionGroups.SelectMany(group => group.Sections).Any(section => section.IsHighlighted);
        }

        public SectionGroup[] SectionGroups { get; }

        [AllowNull] public SectionBase SelectedSection
        {
            get => selectedSection_;
            set
            {
                // A null from the binding re-selects the current section instead of clearing it,
                // so a selection control can't leave nothing selected.
                if (value != null)
                {
                    // The old section is remembered as previous, deselected, and only then is the
                    // new one selected.
                    var currentSection = selectedSection_;
                    if (value != currentSection)
                    {
                        selectedSection_ = value!;
                        previousSection_ = currentSection;
                        currentSection.IsSelected = false;
                        value.IsSelected = true;

                        if (selectedSection_ == value)
                        {
                            RaisePropertyChanged(nameof(SelectedSection));
                        }
                    }
                }
                else
                {
                    selectedSection_.IsSelected = true;
                }
            }
        }

        public NewSolutionSection NewSolutionSection { get; }
        public OpenSolutionSection OpenSolutionSection { get; }

        /// <summary>
        /// Falls back to the New Solution section when the selection has never changed since
        /// startup.
        /// </summary>
        public SectionBase GetPreiousSection()
        {
            return previousSection_ ?? NewSolutionSection;
        }

        public OptionsViewModel Options { get; }

        public SolutionDocument? Solution
        {
            get => solution_;
            set
            {
                // Order matters: handlers move to the new solution, models are regenerated,
                // sections are told, and only then is the old solution disposed, so sections can
                // still read it in OnSolutionChanged.
                var oldSolution = solution_;
                if (value != oldSolution)
                {
                    solution_ = value;

                    if (oldSolution != null)
                    {
                        oldSolution.PropertyChanged -= Solution_PropertyChanged;
                    }

                    if (solution_ != null)
                    {
                        solution_.PropertyChanged += Solution_PropertyChanged;
                    }

                    DeviceBlueprint.ReGenerateModels();

                    // Dirty notifications go out only on a transition: a clean or missing old
                    // solution replaced by a dirty one gives true, a dirty old one replaced by a
                    // clean or null one gives false, and two dirty or two clean solutions give
                    // null, so nothing is sent.
                    bool? isDirty = null;
                    if (solution_ != null && solution_.IsDirty && (oldSolution == null || !oldSolution.IsDirty))
                    {
                        isDirty = true;
                    }
                    else if ((solution_ == null || !solution_.IsDirty) && oldSolution != null && oldSolution.IsDirty)
                    {
                        isDirty = false;
                    }

                    foreach (var section in SectionGroups.SelectMany(g => g.Sections))
                    {
                        section.OnSolutionChanged(solution_, oldSolution);

                        if (isDirty != null)
                        {
                            section.OnIsDirtyChanged(isDirty.Value);
                        }
                    }

                    oldSolution?.Dispose();

                    Title = solution_ == null ? AppName : BuildTitle(solution_);
                    RaisePropertyChanged(nameof(Solution));
                    RaisePropertyChanged(nameof(Title));
                }
            }
        }

        public bool ReplaceCurrentSolution
        {
            get => replaceCurrentSolution_;
            set => this.UpdateProperty(ref replaceCurrentSolution_, value, nameof(ReplaceCurrentSolution));
        }

        /// <summary>
        /// Defaults to true.
        /// </summary>
        private bool replaceCurrentSolution_ = true;

        private void Solution_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null or empty property name means every property may have changed, so it is
            // treated like an IsDirty change.
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(SolutionDocument.IsDirty))
            {
                bool isDirty = solution_.IsDirty;
                foreach (var section in SectionGroups.SelectMany(g => g.Sections))
                {
                    section.OnIsDirtyChanged(isDirty);
                }

                // The title is rebuilt each time but Title is only raised when the text differs.
                string title = BuildTitle(solution_);
                if (title != Title)
                {
                    Title = title;
                    RaisePropertyChanged(nameof(Title));
                }
            }
        }

        /// <summary>
        /// Example: a solution "Lab" with unsaved edits gives "Lab [unsaved] - BelroTra™.NET".
        /// </summary>
        private static string BuildTitle(SolutionDocument solution)
        {
            var sb = new StringBuilder();
            sb.Append(solution.Name);
            if (solution.IsDirty)
            {
                sb.Append(" [unsaved]");
            }
            sb.Append(" - " + AppName);
            return sb.ToString();
        }
    }
}
