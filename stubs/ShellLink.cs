// Stand-in for the Windows shell's ShellLink COM object, which can't be created here: keeps what
// ShortcutManager.CreateShortcutFile sets and saves it as a text file naming the target, working
// folder, description and icon. Members nobody calls throw NotImplementedException.
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace _cyneTia;

public static partial class ShortcutManager
{
    private class ShellLink : IShellLink, IPersistFile
    {
        private string _path;
        private string _workingDirectory;
        private string _description;
        private string _iconLocation;

        public void SetPath(string pszFile) => _path = pszFile;
        public void SetWorkingDirectory(string pszDir) => _workingDirectory = pszDir;
        public void SetDescription(string pszName) => _description = pszName;
        /// <summary>
        /// The real IShellLink keeps the icon path and index apart and returns both from
        /// GetIconLocation; this stub only joins them as "path,index" for the Icon= line.
        /// </summary>
        public void SetIconLocation(string pszIconPath, int iIcon) => _iconLocation = pszIconPath + "," + iIcon;

        /// <summary>
        /// fRemember is ignored here; in IPersistFile.Save, true makes the saved file the object's
        /// current file.
        /// </summary>
        public void Save(string pszFileName, bool fRemember)
        {
            File.WriteAllLines(pszFileName, new[]
            {
                "[Shortcut]",
                "Target=" + _path,
                "WorkingDirectory=" + _workingDirectory,
                "Description=" + _description,
                "Icon=" + _iconLocation
            });
        }

        public void GetPath(StringBuilder pszFile, int cchMaxPath, IntPtr pfd, uint fFlags) => throw new NotImplementedException();
        public void GetIDList(out IntPtr ppidl) => throw new NotImplementedException();
        public void SetIDList(IntPtr pidl) => throw new NotImplementedException();
        public void GetDescription(StringBuilder pszName, int cchMaxName) => throw new NotImplementedException();
        public void GetWorkingDirectory(StringBuilder pszDir, int cchMaxPath) => throw new NotImplementedException();
        public void GetArguments(StringBuilder pszArgs, int cchMaxPath) => throw new NotImplementedException();
        public void SetArguments(string pszArgs) => throw new NotImplementedException();
        public void GetHotkey(out short pwHotkey) => throw new NotImplementedException();
        public void SetHotkey(short wHotkey) => throw new NotImplementedException();
        public void GetShowCmd(out int piShowCmd) => throw new NotImplementedException();
        public void SetShowCmd(int iShowCmd) => throw new NotImplementedException();
        public void GetIconLocation(StringBuilder pszIconPath, int cchIconPath, out int piIcon) => throw new NotImplementedException();
        public void SetRelativePath(string pszPathRel, uint dwReserved) => throw new NotImplementedException();
        public void Resolve(IntPtr hwnd, uint fFlags) => throw new NotImplementedException();
        public void GetClassID(out Guid pClassID) => throw new NotImplementedException();
        public int IsDirty() => throw new NotImplementedException();
        public void Load(string pszFileName, int dwMode) => throw new NotImplementedException();
        public void SaveCompleted(string pszFileName) => throw new NotImplementedException();
        public void GetCurFile(out string ppszFileName) => throw new NotImplementedException();
    }
}
