/*
 * Two interchangeable ITresorLinkManager implementations place named links in a directory: one as
 * NTFS junction points, one as .lnk shortcut files. Each exposes a singleton Instance built in its
 * static constructor. Link names are relative to linkDir, and linkDir is joined to them by plain
 * concatenation, so it must end with a path separator.
 */
namespace JalteNix
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Windows.Shell;

    using Monitor.Core.Utilities;


    public class JunctionPointLinkManager : ITresorLinkManager
    {
        public static JunctionPointLinkManager Instance { get; protected set; }

        static JunctionPointLinkManager()
        {
            Instance = new JunctionPointLinkManager();
        }

        public string[] GetLinkNames(string linkDir)
        {
            // Replace removes every occurrence of linkDir, leaving the bare folder name.
            return Directory.GetDirectories(linkDir).Select(x => x.Replace(linkDir, "")).ToArray();
        }

        public void CreateLink(string linkDir, string linkName, string linkTarget, string iconPath = null)
        {
            string newPath = linkDir + linkName;
            // An existing junction is left as it is, but the icon is still applied on every call.
            if (!JunctionPoint.Exists(newPath))
            {
                JunctionPoint.Create(newPath, linkTarget, true);
            }
            GuiTools.SetFolderIcon(newPath, iconPath);
        }

        public void DeleteLink(string linkDir, string linkName)
        {
            JunctionPoint.Delete(linkDir + linkName);
        }
    }

    public class LnkFileLinkManager : ITresorLinkManager
    {
        public static LnkFileLinkManager Instance { get; protected set; }

        static LnkFileLinkManager()
        {
            Instance = new LnkFileLinkManager();
        }

        public string[] GetLinkNames(string linkDir)
        {
            // Example: with linkDir "C:\L\", "C:\L\Docs.lnk" becomes "Docs".
            return Directory.GetFiles(linkDir, "*.lnk").Select(x => { if (x.StartsWith(linkDir)) x = x.Substring(linkDir.Length); if (x.EndsWith(".lnk")) x = x.Substring(0, x.Length - ".lnk".Length); return x; }).ToArray();
        }

        public void CreateLink(string linkDir, string linkName, string linkTarget, string iconPath = null)
        {
            // The .lnk suffix is added here, matching what GetLinkNames strips.
            TresorOSManager.CreateLink(linkDir + linkName + ".lnk", linkTarget, iconPath);
        }

        public void DeleteLink(string linkDir, string linkName)
        {
            File.Delete(linkDir + linkName + ".lnk");
        }
    }
}
