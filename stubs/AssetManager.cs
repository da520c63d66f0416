// Stand-in for the version-control library Solvitra.AssetManager.Interfaces and its server, which
// can't be had here. WorkspaceAssetManager treats one local folder as the client workspace of a
// depot: the files in it when it is made are the depot's head revision.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Solvitra.AssetManager.Interfaces
{
    /// <summary>
    /// A file checked out in a change list
    /// </summary>
    public interface IAsset
    {
        void Revert(bool force);
    }

    /// <summary>
    /// A pending change list of the client workspace
    /// </summary>
    public interface IChangeList
    {
        IAsset CheckoutAsset(string path, bool lockAsset);
        void MarkAssetForAdd(string path);
        void MarkAssetForAdd(string path, string fileType);
        void MarkAssetForDelete(string path);
    }

    /// <summary>
    /// The version-control server as seen from its client workspace
    /// </summary>
    public interface IAssetManager
    {
        string GetLocalPath(string path);
        string GetDepotPath(string path);
        void GetLatest(string path, bool force);
        void GetLatest(string path, bool force, string changelistNumber);
        void GetLatestOnFileType(string path, bool recurse, string fileType);
        bool ExistsAsAsset(string path, bool includeDeleted);
        bool IsCheckedOut(string path, bool inAnyWorkspace);
    }

    /// <summary>
    /// A workspace folder whose files are the depot. Depot paths under //depot/ map into the
    /// folder written with backslashes, as a Windows client gives them.
    /// </summary>
    public class WorkspaceAssetManager : IAssetManager
    {
        private const string c_depotRoot = "//depot/";
        private string m_workspaceFolder;
        private HashSet<string> m_depotFiles;
        private List<WorkspaceChangeList> m_changeLists;

        public WorkspaceAssetManager(string workspaceFolder)
        {
            m_workspaceFolder = workspaceFolder.TrimEnd('/', '\\');
            m_depotFiles = new HashSet<string>();
            foreach (string file in Directory.GetFiles(m_workspaceFolder, "*", SearchOption.AllDirectories))
            {
                m_depotFiles.Add(Key(file));
            }
            m_changeLists = new List<WorkspaceChangeList>();
        }

        /// <summary>
        /// Opens a new change list in the workspace
        /// </summary>
        public WorkspaceChangeList CreateChangeList()
        {
            var changeList = new WorkspaceChangeList(this);
            m_changeLists.Add(changeList);
            return changeList;
        }

        public string GetLocalPath(string path)
        {
            if (path == null || !path.StartsWith(c_depotRoot, StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }
            return m_workspaceFolder + "\\" + path.Substring(c_depotRoot.Length).Replace('/', '\\');
        }

        public string GetDepotPath(string path)
        {
            string workspace = m_workspaceFolder.Replace('\\', '/') + "/";
            string slashed = path == null ? null : path.Replace('\\', '/');
            if (slashed == null || !slashed.StartsWith(workspace, StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }
            return c_depotRoot + slashed.Substring(workspace.Length);
        }

        /// <summary>
        /// The workspace already holds the head revision, so there is nothing to fetch
        /// </summary>
        public void GetLatest(string path, bool force)
        {
        }

        public void GetLatest(string path, bool force, string changelistNumber)
        {
        }

        public void GetLatestOnFileType(string path, bool recurse, string fileType)
        {
        }

        public bool ExistsAsAsset(string path, bool includeDeleted)
        {
            return path != null && m_depotFiles.Contains(Key(path));
        }

        public bool IsCheckedOut(string path, bool inAnyWorkspace)
        {
            foreach (WorkspaceChangeList changeList in m_changeLists)
            {
                if (changeList.IsCheckedOut(path))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compares paths as the Windows server does: ignoring case and slash direction
        /// </summary>
        internal string Key(string path)
        {
            return Regex.Replace(GetLocalPath(path).Replace('\\', '/'), "/+", "/").ToUpperInvariant();
        }
    }

    /// <summary>
    /// A change list of the workspace, listing the files it adds, edits and deletes
    /// </summary>
    public class WorkspaceChangeList : IChangeList
    {
        private WorkspaceAssetManager m_assetManager;
        private List<string> m_adds = new List<string>();
        private List<string> m_edits = new List<string>();
        private List<string> m_deletes = new List<string>();

        public WorkspaceChangeList(WorkspaceAssetManager assetManager)
        {
            m_assetManager = assetManager;
        }

        public List<string> Adds
        {
            get { return m_adds; }
        }

        public List<string> Edits
        {
            get { return m_edits; }
        }

        public List<string> Deletes
        {
            get { return m_deletes; }
        }

        /// <summary>
        /// Checks out an asset and makes its local file writable; null for a file the depot lacks
        /// </summary>
        public IAsset CheckoutAsset(string path, bool lockAsset)
        {
            if (!m_assetManager.ExistsAsAsset(path, false))
            {
                return null;
            }
            if (File.Exists(path))
            {
                File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
            }
            Record(m_edits, path);
            return new WorkspaceAsset(this, path);
        }

        public void MarkAssetForAdd(string path)
        {
            Record(m_adds, path);
        }

        public void MarkAssetForAdd(string path, string fileType)
        {
            Record(m_adds, path);
        }

        /// <summary>
        /// Records the delete and removes the local file, as the client does
        /// </summary>
        public void MarkAssetForDelete(string path)
        {
            Record(m_deletes, path);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        internal bool IsCheckedOut(string path)
        {
            return IndexOf(m_edits, path) >= 0;
        }

        internal void Revert(string path)
        {
            int index = IndexOf(m_edits, path);
            if (index >= 0)
            {
                m_edits.RemoveAt(index);
            }
        }

        private void Record(List<string> files, string path)
        {
            if (IndexOf(files, path) < 0)
            {
                files.Add(path);
            }
        }

        private int IndexOf(List<string> files, string path)
        {
            string key = m_assetManager.Key(path);
            return files.FindIndex(delegate(string file) { return m_assetManager.Key(file) == key; });
        }
    }

    /// <summary>
    /// A file checked out in a workspace change list
    /// </summary>
    public class WorkspaceAsset : IAsset
    {
        private WorkspaceChangeList m_changeList;
        private string m_path;

        public WorkspaceAsset(WorkspaceChangeList changeList, string path)
        {
            m_changeList = changeList;
            m_path = path;
        }

        /// <summary>
        /// Takes the checkout back
        /// </summary>
        public void Revert(bool force)
        {
            m_changeList.Revert(m_path);
        }
    }
}
