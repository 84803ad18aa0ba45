/*
 * Starts the desktop application and tracks whether it is in the foreground. Startup creates the
 * app folder and, if that returns a message, shows it and quits; otherwise it opens the log, looks
 * for a Lua compiler on the PATH and shows the main window bound to a new MainViewModel. The
 * static isActivated_ flag is shared by the activation overrides and GetIsActivated, and
 * StaticActivated lets other code hear each change without holding the App instance. Ending the
 * Windows session is refused while the open solution has unsaved changes.
 */
using BelroTra.Dashboard.ViewModels;
using BelroTra.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using WpfFramework.Utilities;

namespace BelroTra
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public const string AppTitle = "BelroTra™.NET";
        public const string AppFolderName = "BelroTra.NET";

        /// <summary>
        /// Seeded by the foreground check at startup, then flipped only on real transitions, so
        /// StaticActivated fires once per change.
        /// </summary>
        private static bool isActivated_ = false;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            string? message = AppFolder.Create(AppFolderName, true);
            if (message != null)
            {
                // An invisible borderless window is shown around the message box and closed
                // afterwards; the process then exits with code 0 before the log is created.
                var w = new Window()
                {
                    AllowsTransparency = true,
                    ShowInTaskbar = false,
                    Background = System.Windows.Media.Brushes.Transparent,
                    WindowStyle = WindowStyle.None
                };
                w.Show();
                MessageBox.Show(message, AppTitle, MessageBoxButton.OK, MessageBoxImage.Stop);
                w.Close();

                Environment.Exit(0);
            }

            AppLog.Create();
            AppLog.Append("Application started");
            AppLog.ClearReportFlag();

            // The Lua compiler is an outside program; without it every script compile fails.
            Scripting.Compiler.LuaCompiler.Path = FindLuaCompiler();

            isActivated_ = GetIsApplicationActive();

            var mw = new MainWindow
            {
                DataContext = new MainViewModel()
            };
            mw.Show();
        }

        /// <summary>
        /// The first luac (luac.exe, luac5.x) found on the PATH, or null when there is none.
        /// </summary>
        private static string? FindLuaCompiler()
        {
            // Folders are searched in PATH order and, within a folder, names in this order, trying
            // name.exe before the bare name; for PATH "C:\A;C:\B" it checks C:\A\luac.exe,
            // C:\A\luac, C:\A\luac5.4.exe and so on before anything in C:\B.
            var names = new[] { "luac", "luac5.4", "luac5.3", "luac5.2", "luac5.1" };
            // An unset PATH becomes an empty string and empty entries from doubled separators are
            // dropped, so with no folders the search returns null.
            var folders = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
            var path = folders.SelectMany(folder => names.SelectMany(name => new[] { Path.Join(folder, name + ".exe"), Path.Join(folder, name) })).FirstOrDefault(File.Exists);
            if (path == null)
            {
                AppLog.Append("Lua compiler (luac) not found on the PATH");
            }
            return path;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
            // The log is disposed after base.OnExit, which raises the Exit event, so Exit handlers
            // can still write to it.
            AppLog.Dispose();
        }



        protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
        {
            base.OnSessionEnding(e);

            // Each missing link (no main window, another data context, no open solution, or a
            // clean solution) returns and lets the session end.
            if (MainWindow is not Window w)
            {
                return;
            }

            if (w.DataContext is not MainViewModel dc)
            {
                return;
            }

            if (dc.Solution is not SolutionDocument sln)
            {
                return;
            }

            if (!sln.IsDirty)
            {
                return;
            }

            // Only the cancel flag is set; nothing here prompts the user or saves the solution.
            e.Cancel = true;
        }

        /// <summary>
        /// Static so listeners can subscribe without an App reference; raised only by OnActivated
        /// and OnDeactivated below.
        /// </summary>
        public static event ActivateEventHandler StaticActivated;

        public static bool GetIsActivated()
        {
            return isActivated_;
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);

            // The flag check turns repeated Activated calls into a single notification.
            if (!isActivated_)
            {
                isActivated_ = true;
                StaticActivated?.Invoke(this, new ActivateEventArgs(ActivateAction.Activated));
            }
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);

            if (isActivated_)
            {
                isActivated_ = false;
                StaticActivated?.Invoke(this, new ActivateEventArgs(ActivateAction.Deactivated));
            }
        }

        /// <summary>
        /// Compares each application window's native handle with the current foreground window
        /// handle.
        /// </summary>
        private bool GetIsApplicationActive()
        {
            IntPtr activeWindow = NativeMethods.GetForegroundWindow();
            IEnumerable<Window> appWindows = Windows.OfType<Window>();

            return appWindows.Any(window => new System.Windows.Interop.WindowInteropHelper(window).Handle == activeWindow);
        }
    }
}
