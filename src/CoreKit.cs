using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace TELTATRO.CoreKit
{
    public enum ReleaseStatus
    {
        ReleaseCandidate
    }

    public static class GlobalVariables
    {
        public static string ProgramTitle { get; set; }
        public static string Company { get; set; }
        public static ReleaseStatus ReleaseStatus { get; set; }
    }

    /// <summary>
    /// The parts of a path, in order: for a registry key the hive first, then the subkeys.
    /// </summary>
    public class PropertyPath : List<string>
    {
    }

    public class Registry
    {
        private RegistryKey mKey = null;

        public static Registry Shared { get; set; }

        #region Constructors
        /// <summary>
        /// Opens, and creates when missing, the key under the hive named by the path's first part.
        /// </summary>
        public Registry(PropertyPath path)
        {
            RegistryHive lHive = (RegistryHive)Enum.Parse(typeof(RegistryHive), path[0]);
            string lSubKey = String.Join("\\", path.GetRange(1, path.Count - 1));
            mKey = RegistryKey.OpenBaseKey(lHive, RegistryView.Default).CreateSubKey(lSubKey);
        }
        #endregion
    }

    /// <summary>
    /// A path in the file system.
    /// </summary>
    public class Url
    {
        private string mPath;

        #region Properties
        public static Url ExecutablePath { get; set; }
        public static Url StartupPath { get; set; }
        public static Url UserApplicationDataPath { get; set; }
        public static Url UserDocumentsPath { get; set; }
        public static Url CommonApplicationDataPath { get; set; }
        public static Url CompanyTempPath { get; set; }
        public static Url ApplicationTempPath { get; set; }

        public static Url UserTempPath
        {
            get { return new Url(Path.GetTempPath()); }
        }
        #endregion

        #region Constructors
        public Url(string path)
        {
            mPath = path;
        }

        public Url(Environment.SpecialFolder folder)
            : this(Environment.GetFolderPath(folder))
        {
        }
        #endregion

        #region Methods
        public Url ToFolder()
        {
            return new Url(Path.GetDirectoryName(mPath));
        }

        public void AppendFolder(string name)
        {
            mPath = Path.Combine(mPath, name);
        }

        public Url AddFolder(string name)
        {
            return new Url(Path.Combine(mPath, name));
        }

        public override string ToString()
        {
            return mPath;
        }
        #endregion
    }

    public class ExecContext
    {
        #region Methods
        /// <summary>
        /// Appends a line with the local time and the message to TorbeTraInternalEventLog.log in
        /// Url.UserApplicationDataPath.
        /// </summary>
        public void AddToTorbeTraInternalEventLog(string message)
        {
            string lFolder = Url.UserApplicationDataPath.ToString();
            Directory.CreateDirectory(lFolder);
            File.AppendAllText(Path.Combine(lFolder, "TorbeTraInternalEventLog.log"),
                String.Format("{0} {1}{2}", DateTime.Now, message, Environment.NewLine));
        }
        #endregion
    }
}
