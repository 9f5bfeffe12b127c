// Stand-in for WPFFolderBrowser (not served here): the folder dialog over WinForms
// FolderBrowserDialog, with the members the program uses.
using System.Windows;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace WPFFolderBrowser
{
    public class WPFFolderBrowserDialog
    {
        public string InitialDirectory { get; set; }
        public string FileName { get; set; }

        /// <summary>
        /// True when a folder was chosen; FileName then holds it. owner may be null.
        /// </summary>
        public bool? ShowDialog(Window owner)
        {
            using (var dialog = new Forms.FolderBrowserDialog { SelectedPath = InitialDirectory ?? "", ShowNewFolderButton = true })
            {
                var result = owner == null ? dialog.ShowDialog() : dialog.ShowDialog(new OwnerWindow(new WindowInteropHelper(owner).Handle));
                if (result != Forms.DialogResult.OK) return false;
                FileName = dialog.SelectedPath;
                return true;
            }
        }

        class OwnerWindow : Forms.IWin32Window
        {
            public OwnerWindow(System.IntPtr handle) { Handle = handle; }
            public System.IntPtr Handle { get; private set; }
        }
    }
}
