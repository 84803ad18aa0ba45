/*
 * Represents a theme stored as an XML file in the user themes folder, whose key is the file name
 * without extension. A variant GUID attribute inside the file, together with the file's last-write
 * time, lets TryRefreshProperties detect content changes. Load reads an existing file, CreateNew
 * writes an element with a fresh GUID, and UpdateTheme rewrites the file through CreateNew. All
 * file access goes through CreateStream. I/O and XML failures are logged and turned into null or
 * an empty element instead of being thrown.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using WpfFramework.Utilities;

namespace BelroTra.ViewModels.Theming
{
    internal sealed class UserTheme : ThemeDocument
    {
        public const string AppFolderName   = "User Themes";
        /// <summary>
        /// Appended to the key in CreateNew; Load and GetKey get the key back by stripping the
        /// extension.
        /// </summary>
        public const string Extension       = ".theme";

        /// <summary>
        /// Identifies the current content; TryRefreshProperties and UpdateTheme replace it.
        /// </summary>
        private Guid variantGuid_;

        /// <summary>
        /// Cached after the first GetFolderPath call.
        /// </summary>
        private static string folderPath_;

        /// <summary>
        /// Returns null when the file cannot be opened or parsed, and logs the error. A missing or
        /// unparseable variant attribute gets a fresh GUID, so each load of such a file yields a
        /// different VariantGuid.
        /// </summary>
        public static UserTheme Load(string filePath)
        {
            using (FileStream stream = CreateStream(filePath))
            {
                if (stream == null) return null;

                try
                {
                    XElement element = XElement.Load(stream);
                    stream.Close();

                    string key = Path.GetFileNameWithoutExtension(filePath);
                    XAttribute variantGuidX = element.Attribute(VariantGuidXName);
                    if (variantGuidX == null || !Guid.TryParse(variantGuidX.Value, out Guid variantGuid))
                    {
                        variantGuid = Guid.NewGuid();
                    }

                    return new UserTheme(filePath, key, variantGuid);
                }
                catch (Exception ex) when (ex is IOException || ex is XmlException)
                {
                    AppLog.Append("Error loading theme");
                    AppLog.Append("=> " + ex.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Writes the element to key + ".theme" in the themes folder, truncating any existing file,
        /// and returns a theme for it, or null on failure. The passed element is changed in place:
        /// it is renamed to MyXName and gets a new variant GUID attribute.
        /// </summary>
        public static UserTheme CreateNew(string key, XElement element)
        {
            string filename = key + Extension;
            string filePath = Path.Join(GetFolderPath(), filename);
            using(FileStream stream = CreateStream(filePath, true))
            {
                if (stream == null) return null;

                element.Name = MyXName;
                // A fresh GUID on every save, so UpdateTheme always yields a new VariantGuid, even
                // for unchanged content.
                Guid variantGuid = Guid.NewGuid();
                XAttribute variantGuidX = element.Attribute(VariantGuidXName);
                if (variantGuidX == null)
                {
                    element.Add(new XAttribute(VariantGuidXName, variantGuid.ToString()));
                }
                else
                {
                    variantGuidX.Value = variantGuid.ToString();
                }

                try
                {
                    element.Save(stream);
                    stream.Close();
                    return new UserTheme(filePath, key, variantGuid);
                }
                catch (IOException ex)
                {
                    AppLog.Append("Error saving theme");
                    AppLog.Append("=> " + ex.Message);
                    return null;
                }
            }
        }

        public UserTheme(string filePath, string key, Guid variantGuid)
        {
            FilePath        = filePath;
            Key             = key;
            variantGuid_    = variantGuid;
            // Read from the file system, so a theme returned by CreateNew carries the write time
            // of the file it just saved.
            TimeStamp       = GetTimeStamp(filePath);
        }

        #region Properties

        public string FilePath
        {
            get;
        }

        /// <summary>
        /// Ordinal and case-insensitive: paths that differ only in letter case match.
        /// </summary>
        internal bool MatchesFilePath(string filePath)
            => filePath.Equals(FilePath, StringComparison.OrdinalIgnoreCase);

        #endregion

        #region Read-only properties

        public override string Key
        {
            get;
        }

        public static string GetKey(string filePath)
            => Path.GetFileNameWithoutExtension(filePath);

        #endregion

        #region Variant-only read-only properties

        public sealed override Guid VariantGuid => variantGuid_;

        public DateTime TimeStamp
        {
            get;
            private set;
        }

        /// <summary>
        /// Any exception yields default(DateTime) instead of being thrown.
        /// </summary>
        private static DateTime GetTimeStamp(string filePath)
        {
            try
            {
                return File.GetLastWriteTimeUtc(filePath);
            }
            catch
            {
                return default;
            }
        }

        /// <summary>
        /// Returns true only when the file's write time changed and the reloaded VariantGuid
        /// differs. When the load fails or the GUID is equal, TimeStamp is left as it was, so the
        /// next call reloads the file again.
        /// </summary>
        public bool TryRefreshProperties()
        {
            DateTime timeStamp = GetTimeStamp(FilePath);
            if (timeStamp == TimeStamp) return false;

            UserTheme theme = Load(FilePath);
            if (theme == null)  // could not load, not yet ready
                return false;

            Guid variantGuid = theme.VariantGuid;
            if (variantGuid == variantGuid_)    // identical, no change
                return false;

            variantGuid_    = variantGuid;
            TimeStamp       = theme.TimeStamp;
            return true;
        }

        #endregion

        /// <summary>
        /// Returns the file's root element without its variant attribute, or an empty element named
        /// MyXName when the file cannot be opened or parsed; errors are logged.
        /// </summary>
        public sealed override XElement GetElement()
        {
            using (FileStream stream = CreateStream(FilePath))
            {
                if (stream == null)
                    return new XElement(MyXName);

                try
                {
                    XElement element = XElement.Load(stream);
                    stream.Close();

                    XAttribute variantGuidX = element.Attribute(VariantGuidXName);
                    if (variantGuidX != null) variantGuidX.Remove();

                    return element;
                }
                catch (Exception ex) when (ex is IOException || ex is XmlException)
                {
                    AppLog.Append("Error loading theme");
                    AppLog.Append("=> " + ex.Message);
                    return new XElement(MyXName);
                }
            }
        }

        /// <summary>
        /// Overwrites the file under the same key and takes on the new GUID and timestamp; if
        /// CreateNew fails, the instance keeps its old values.
        /// </summary>
        internal void UpdateTheme(XElement element)
        {
            UserTheme theme = CreateNew(Key, element);    // overwrite file
            if (theme == null) return;

            variantGuid_    = theme.VariantGuid;
            TimeStamp       = theme.TimeStamp;
        }

        /// <summary>
        /// The path is resolved once through AppFolder.JoinPath, but the existence check and folder
        /// creation run on every call. Only an IOException from creation is caught and logged, and
        /// the path is returned either way.
        /// </summary>
        public static string GetFolderPath()
        {
            if (folderPath_ == null)
            {
                folderPath_ = AppFolder.JoinPath(AppFolderName, true);
            }

            try
            {
                if (!Directory.Exists(folderPath_))
                {
                    Directory.CreateDirectory(folderPath_);
                }
            }
            catch (IOException ex)
            {
                AppLog.Append("Error creating \"User Themes\" folder");
                AppLog.Append("=> " + ex.Message);
            }

            return folderPath_;
        }


        #region File support

        /// <summary>
        /// Without createTheme, opens the file for reading and lets others read it too. With
        /// createTheme, opens or creates it with exclusive access and truncates it for writing.
        /// Logs an IOException and returns null; other exceptions propagate.
        /// </summary>
        private static FileStream CreateStream(string filePath, bool createTheme = false)
        {
            FileStream stream = null;
            try
            {
                if (!createTheme)
                {
                    stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                else
                {
                    stream = File.Open(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    // Truncation drops old bytes that would otherwise remain past the end of a
                    // shorter new document.
                    stream.SetLength(0);
                }
                return stream;
            }
            catch (IOException ex)
            {
                AppLog.Append("Error opening theme");
                AppLog.Append("=> " + ex.Message);
                stream?.Dispose();
                return null;
            }
        }

        #endregion
    }
}
