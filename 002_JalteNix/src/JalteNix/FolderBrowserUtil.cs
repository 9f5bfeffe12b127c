/*
 * Lets the user pick the folder for a tresor through a WPF folder browser dialog, and then moves
 * the tresor's local path to the chosen folder. ChooseFolderPath creates the starting folder if it
 * is missing so the dialog can open in it, and it deletes that folder again if the user cancels or
 * picks another one. The GetTresorPath overloads choose where the dialog starts: the current path
 * if it exists, otherwise the last tresor base path. The Tresor overload then rejects conflicting
 * paths, assigns the new path, and renames the tresor through ChangeTresorName.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using JalteNix.Model;
using WPFFolderBrowser;

namespace JalteNix
{
    public class FolderBrowserUtil
    {
        /// <summary>
        /// Returns the chosen path, or null on cancel. The default folder is created so the dialog
        /// can start in it. It is removed again if another folder is picked or the dialog is
        /// cancelled, and it did not exist before. A null defaultLocation throws.
        /// </summary>
        public static string ChooseFolderPath(string defaultLocation, Window wnd = null)
        {
            // With no owner given, the one active application window is used. SingleOrDefault
            // yields null if no window is active.
            if (wnd == null)
                wnd = Application.Current.Windows.Cast<Window>().SingleOrDefault(x => x.IsActive);
            // One trailing backslash is trimmed so that the later comparison with the selected
            // path can match, e.g. "C:\Data\" becomes "C:\Data".
            if (defaultLocation.EndsWith("\\"))
                defaultLocation = defaultLocation.Substring(0, defaultLocation.Length - 1);

            // Browse for install directory
            WPFFolderBrowserDialog ofd = new WPFFolderBrowserDialog();

            // Determine whether or not default install directory exists
            bool bDefaultDirExists = Directory.Exists(defaultLocation);
            // bDefaultDirExists records whether this call created the folder, which decides later
            // whether it must be removed.
            if (!bDefaultDirExists)
                Directory.CreateDirectory(defaultLocation);

            ofd.InitialDirectory = defaultLocation;

            if (ofd.ShowDialog(wnd) == true)
            {
                String selPath = ofd.FileName;
                try
                {
                    // Only a different selection triggers cleanup. If the user picks the created
                    // default folder itself, it is kept. Errors while deleting or creating are
                    // swallowed, and selPath is still returned.
                    if (selPath != defaultLocation)
                    {
                        // might throw an exception
                        // if default dir not exists, delete default
                        if (!bDefaultDirExists)
                            Directory.Delete(defaultLocation);
                        // if selpath isnt exists, create it!
                        if (!Directory.Exists(selPath))
                            Directory.CreateDirectory(selPath);
                    }
                }
                catch
                {
                }
                return selPath;
            }
            else
            {
                try
                {
                    // On cancel, a default folder that this call created is deleted again, and any
                    // error is ignored.
                    if (!bDefaultDirExists)
                        Directory.Delete(defaultLocation);
                }
                catch
                {
                }
                return null;
            }
        }

        public static string GetMyTresorsPath() { return Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\My Tresors"; }

        public static string GetDefaultTresorPath(string tresorName)
        {
            // The tresor name is appended directly to the result of FixPath.
            return Zenlavo.Utils.FixPath(App.GuiModel.LpData.LastTresorBasePath) + tresorName;
        }

        public static string GetTresorPath(string tresorName, string currentPath = null, Window wnd = null)
        {
            var pathExist = false;
            // An exception from the existence check is treated like a missing path, so the last
            // tresor base path is used instead.
            if (currentPath != null)
            {
                try { pathExist = Directory.Exists(currentPath); }
                catch (Exception)
                {
                }
            }
            var basePath = pathExist ? currentPath : App.GuiModel.LpData.LastTresorBasePath;
            return ChooseFolderPath(basePath, wnd);
        }

        public static bool ChangeTresorName(string oldLocalPath, string newLocalPath, string tresorName, Action<string> setter)
        {
            // Yields the last path segment, e.g. "C:\Tresors\Work" gives "Work", or an empty
            // string if GetFileName throws.
            Func<string, string> getTresorNameFromTresorPath = (path) =>
            {
                    try
                    {
                        return Path.GetFileName(path);
                    }
                    catch
                    {
                        return "";
                    }
            };
            // Example: with old path "C:\T\Work", name "Work" and new path "D:\Work2", the names
            // match, so setter receives "Work2" and true is returned. An empty or null name also
            // counts as a match.
            var isSameName = (getTresorNameFromTresorPath(oldLocalPath)) == tresorName || string.IsNullOrEmpty(tresorName);
            if(isSameName)
                setter(getTresorNameFromTresorPath(newLocalPath));
            return isSameName;
        }

        public static string GetTresorPath(Tresor tresor, string oldPath = null)
        {
            if (oldPath == null)
                oldPath = tresor.LocalPath;

            // A cancelled dialog returns null, which keeps the old path.
            string newPath = GetTresorPath(tresor.Name, oldPath)?? oldPath;

            // newPath is passed by ref, so the check may change it. A conflict returns the old
            // path and leaves the tresor untouched.
            if (GuiModel.Instance.TresorOSManager.CheckLocalPathConflict(ref newPath))
            {
                return oldPath;
            }

            tresor.LocalPath = newPath;

            // The rename compares against oldPath, so it still works after LocalPath has already
            // been overwritten.
            ChangeTresorName(oldPath, newPath, tresor.Name, (newTresorName) => tresor.Name = newTresorName);
            return newPath;
        }
    }
}
