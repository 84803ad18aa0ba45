/*
 * Keeps one shared, ordered collection of theme documents: the user themes found as files in the
 * user themes folder, followed by a single builtin theme that stays last. The constructor loads
 * the folder once. Each app activation rescans it: it refreshes changed themes, adds new files,
 * replaces a theme whose file is gone with a same-key file, and drops themes that have no file.
 * Changes made during a rescan are reported through AsyncChange, while the internal Add, Replace
 * and Remove calls update the list without any event.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using WpfFramework.Mvvm.Collections;

namespace BelroTra.ViewModels.Theming
{
    internal sealed class ThemeLibrary : INotifyAsyncChange<UserTheme>
    {
        /// <summary>
        /// Key that GetDefaultTheme looks for first, before it falls back to the first entry.
        /// </summary>
        private const string DefaultThemeKey = "Default";

        /// <summary>
        /// Created on the first GetInstance call and reused after that.
        /// </summary>
        private static ThemeLibrary instance_;

        #region Instance fields

        /// <summary>
        /// User themes come first and the builtin theme is last; every insertion goes at Count - 1,
        /// so the builtin theme stays the last element.
        /// </summary>
        private readonly NotifyingList<ThemeDocument> themes_;

        private readonly BuiltinTheme builtinTheme_;    // LAST

        #endregion

        public static ThemeLibrary GetInstance()
            => instance_ ?? (instance_ = new ThemeLibrary());

        private ThemeLibrary()
        {
            themes_         = new NotifyingList<ThemeDocument>();
            builtinTheme_   = new BuiltinTheme();

            string folderPath = UserTheme.GetFolderPath();

            // Any exception while listing or loading stops the scan silently; the builtin theme is
            // still appended below, so the list is never empty.
            try
            {
                // Add all UserTheme that are not duplicate of the builtin theme.
                foreach (string filePath in Directory.GetFiles(folderPath))
                {
                    string key = UserTheme.GetKey(filePath);
                    // Files whose key equals the builtin key are skipped. When several files share
                    // one key, only the first one that loads is kept; for example, names that
                    // differ only in extension give the same key.
                    if (!builtinTheme_.MatchesKey(key) && !themes_.Any(theme => theme.MatchesKey(key)))
                    {
                        UserTheme theme = UserTheme.Load(filePath);
                        if (theme != null) themes_.Add(theme);
                    }
                }
            }
            catch
            {
            }

            // Appended after the scan so it ends up last, which the Insert calls at Count - 1 rely
            // on.
            themes_.Add(builtinTheme_);

            Themes = new ObservableList<ThemeDocument>(themes_);

            // Subscribes for the library's lifetime; each activation rescans the folder in
            // App_StaticActivated.
            App.StaticActivated += App_StaticActivated;
        }

        public event AsyncChangeEventHandler<UserTheme> AsyncChange;

        #region Collection properties

        public IReadOnlyList<ThemeDocument> Themes
        {
            get;
        }

        #endregion

        public ThemeDocument GetDefaultTheme()
            => themes_.FirstOrDefault(theme => theme.MatchesKey(DefaultThemeKey)) ?? themes_[0];   // earliest UserTheme

        public BuiltinTheme GetBuiltinTheme()
            => builtinTheme_;

        /// <summary>
        /// Add, Replace and Remove change the list without raising AsyncChange; the External
        /// variants, called by the activation rescan, raise it.
        /// </summary>
        internal void Add(UserTheme theme)
        {
            int index = themes_.Count - 1;
            themes_.Insert(index, theme);
        }

        private void ExternalAdd(UserTheme theme)
        {
            int index = themes_.Count - 1;
            themes_.Insert(index, theme);
            AsyncChange?.Invoke(this, new AsyncChangeEventArgs<UserTheme>(AsyncChangeType.ItemAdded, theme));
        }

        /// <summary>
        /// The replacement takes the slot just before the builtin theme rather than the old theme's
        /// position.
        /// </summary>
        internal void Replace(UserTheme theme, UserTheme replacement)
        {
            int index = themes_.Count - 1;
            themes_.Insert(index, replacement);
            themes_.Remove(theme);
        }

        /// <summary>
        /// The event fires while both the old and the new theme are in the list; the old one is
        /// removed only afterwards.
        /// </summary>
        private void ExternalReplace(UserTheme theme, UserTheme replacement)
        {
            int index = themes_.Count - 1;
            themes_.Insert(index, replacement);
            AsyncChange?.Invoke(this, new AsyncChangeEventArgs<UserTheme>(AsyncChangeType.ItemReplaced, theme, replacement));
            themes_.Remove(theme);
        }

        internal void Remove(UserTheme theme)
        {
            themes_.Remove(theme);
        }

        internal void ExternalRemove(UserTheme theme)
        {
            // Handlers are notified before the removal, so the theme is still in the list while
            // they run.
            AsyncChange?.Invoke(this, new AsyncChangeEventArgs<UserTheme>(AsyncChangeType.ItemRemoved, theme));
            themes_.Remove(theme);
        }

        #region Activation

        /// <summary>
        /// Only ActivateAction.Activated is handled; other actions do nothing.
        /// </summary>
        private void App_StaticActivated(object sender, ActivateEventArgs e)
        {
            switch (e.Action)
            {
                case ActivateAction.Activated:
                    string folderPath = UserTheme.GetFolderPath();
                    // An IOException or UnauthorizedAccessException ends the rescan midway;
                    // changes already made stay, and the leftover themes in the set are not
                    // removed.
                    try
                    {
                        // Holds the tracked user themes not yet matched to a file; whatever
                        // remains after the loop has no file in the folder.
                        HashSet<UserTheme> themes = themes_.OfType<UserTheme>().ToHashSet();

                        foreach (string filePath in Directory.GetFiles(folderPath))
                        {
                            UserTheme theme = themes.FirstOrDefault(theme => theme.MatchesFilePath(filePath));
                            if (theme != null)
                            {
                                themes.Remove(theme);
                                // Raises ItemUpdated only when the file's write time changed and
                                // its variant GUID differs.
                                if (theme.TryRefreshProperties())
                                    AsyncChange?.Invoke(this, new AsyncChangeEventArgs<UserTheme>(AsyncChangeType.ItemUpdated, theme));
                            }
                            else
                            {
                                // For a file no theme tracks: if no document has its key, the file
                                // is loaded and added. If a user theme holds that key but its own
                                // file no longer exists, the file replaces it. Otherwise the file
                                // is ignored.
                                string key = UserTheme.GetKey(filePath);
                                ThemeDocument cur = themes_.FirstOrDefault(theme => theme.MatchesKey(key));
                                if (cur == null)
                                {
                                    UserTheme t = UserTheme.Load(filePath);
                                    if (t != null) ExternalAdd(t);
                                }
                                else if (cur is UserTheme userTheme && !File.Exists(userTheme.FilePath))
                                {
                                    UserTheme t = UserTheme.Load(filePath);
                                    if (t != null)
                                    {
                                        // Taken out of the set so the final loop does not remove
                                        // it a second time.
                                        themes.Remove(userTheme);
                                        ExternalReplace(userTheme, t);
                                    }
                                }
                            }
                        }

                        // Example: tracked A and B, and only A.theme is in the folder; B is left
                        // in the set and is removed with an ItemRemoved event.
                        foreach (UserTheme theme in themes)
                        {
                            ExternalRemove(theme);
                        }
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                    break;
            }
        }

        #endregion

        #region Key/name verification

        internal bool ContainsKeyOrName(ReadOnlySpan<char> s)
        {
            foreach (ThemeDocument theme in themes_)
            {
                if (theme.MatchesKeyOrName(s))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the negation of ContainsKeyOrName; GetUniqueKey passes it as the predicate to
        /// SolutionSupport.GetUniqueName.
        /// </summary>
        internal bool IsUniqueKeyOrName(ReadOnlySpan<char> s)
        {
            foreach (ThemeDocument theme in themes_)
            {
                if (theme.MatchesKeyOrName(s))
                    return false;
            }
            return true;
        }

        internal string GetUniqueKey(string key)
            => SolutionSupport.GetUniqueName(key, IsUniqueKeyOrName);

        #endregion
    }
}
