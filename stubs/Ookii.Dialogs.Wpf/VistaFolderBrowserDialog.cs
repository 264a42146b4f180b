// Stand-in for the Ookii.Dialogs.Wpf library (folder picker). This is not Ookii.Dialogs: it offers
// only what RALNERA calls and shows the Windows Forms FolderBrowserDialog instead.
using System.Windows.Forms;

namespace Ookii.Dialogs.Wpf
{
    public sealed class VistaFolderBrowserDialog
    {
        /// <summary>The folder picked; set when ShowDialog returns true.</summary>
        public string SelectedPath { get; private set; }

        /// <summary>Shows the dialog. True when a folder was picked, false when cancelled.</summary>
        public bool? ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                if (dialog.ShowDialog() != DialogResult.OK) return false;

                SelectedPath = dialog.SelectedPath;
                return true;
            }
        }
    }
}
