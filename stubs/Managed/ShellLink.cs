// Stand-in for vbAccelerator's ShellLink (not available here): writes a Windows shortcut (.lnk)
// through the shell's IShellLinkW and IPersistFile, with the members the program uses.
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace vbAccelerator.Components.Shell
{
    public class ShellLink : IDisposable
    {
        public enum LinkDisplayMode : uint
        {
            edmNormal = 1, edmMinimized = 7, edmMaximized = 3
        }

        [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cchMaxPath, IntPtr pfd, uint fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cchMaxName);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cchMaxPath);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cchMaxPath);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCmd(out uint piShowCmd);
            void SetShowCmd(uint iShowCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cchIconPath, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
            void Resolve(IntPtr hwnd, uint fFlags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }

        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        class CShellLink
        {
        }

        IShellLinkW link = (IShellLinkW)new CShellLink();

        /// <summary>
        /// In this stub these properties can only be set. vbAccelerator's ShellLink also reads them
        /// back from the link.
        /// </summary>
        public string Target { set { link.SetPath(value); } }
        public string WorkingDirectory { set { link.SetWorkingDirectory(value); } }
        /// <summary>
        /// The icon index is always 0 here. The library's class has a separate IconIndex property.
        /// </summary>
        public string IconPath { set { link.SetIconLocation(value, 0); } }
        public string Description { set { link.SetDescription(value); } }
        public LinkDisplayMode DisplayMode { set { link.SetShowCmd((uint)value); } }

        public void Save(string linkFile)
        {
            ((IPersistFile)link).Save(linkFile, true);
        }

        public void Dispose()
        {
            if (link == null) return;
            Marshal.ReleaseComObject(link);
            link = null;
        }
    }
}
