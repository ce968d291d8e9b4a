using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

using Ixtelin.Emily.Common;
using Ixtelin.Storage;
using Ixtelin.UpdateManagerUI;

namespace Ixtelin.UpdateManager
{
    /// <summary>
    /// Applies the project's pending updates; the main process shows them in its window
    /// </summary>
    public class UpdateManager
    {
        /// <param name="aShowWindow">true in the main process, which alone has the window</param>
        /// <param name="aCaption">the window's title; the project's name when empty</param>
        public UpdateManager(bool aShowWindow, string aCaption)
        {
            if (aShowWindow == true)
            {
                window = new Form();
                window.Text = (string.IsNullOrEmpty(aCaption) == false) ? aCaption : MainStorage.Instance.ProjectNameString(MainStorage.Instance.Project);
                window.Icon = Utilities.GetAssemblyIcon();
                window.ClientSize = new Size(480, 240);
                window.StartPosition = FormStartPosition.CenterScreen;

                list = new ListBox();
                list.Dock = DockStyle.Fill;
                window.Controls.Add(list);
            }
        }

        //-------------------------------------------------------------------------------------------
        // Class Variables
        public Form window;
        ListBox list;
    }
}
