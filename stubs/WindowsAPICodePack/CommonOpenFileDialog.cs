// Stand-in for WindowsAPICodePack's CommonOpenFileDialog: a folder picker handed on to WinForms' FolderBrowserDialog.
using System;
using System.Windows;
using System.Windows.Interop;

namespace WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel,
    }

    public class CommonOpenFileDialog
    {
        public bool IsFolderPicker { get; set; }
        public string? InitialDirectory { get; set; }
        public string FileName { get; set; } = "";

        /// <summary>
        /// IsFolderPicker is ignored, so this stub always picks a folder, while the real dialog
        /// picks files unless IsFolderPicker is set.
        /// </summary>
        public CommonFileDialogResult ShowDialog(Window owner)
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                InitialDirectory = InitialDirectory ?? "",
                SelectedPath = InitialDirectory ?? "",
            };

            var ownerHandle = new OwnerHandle(new WindowInteropHelper(owner).Handle);
            if (dialog.ShowDialog(ownerHandle) != System.Windows.Forms.DialogResult.OK)
            {
                return CommonFileDialogResult.Cancel;
            }

            FileName = dialog.SelectedPath;
            return CommonFileDialogResult.Ok;
        }

        // Lets the WinForms dialog be modal to a WPF window.
        class OwnerHandle : System.Windows.Forms.IWin32Window
        {
            public OwnerHandle(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }
    }
}
