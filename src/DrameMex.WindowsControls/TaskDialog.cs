using System;
using System.Windows.Forms;

namespace DrameMex.WindowsControls
{
    public static class TaskDialog
    {
        public static TaskDialogResult Show(IWin32Window owner, TaskDialogOptions options)
        {
            throw new NotImplementedException();
        }

        public static TaskDialogResult Show(IWin32Window owner, string windowTitle, string mainInstruction, string content,
            TaskDialogCommonButtons commonButtons, TaskDialogIcon mainIcon)
        {
            return Show(owner, new TaskDialogOptions
            {
                WindowTitle = windowTitle,
                MainInstruction = mainInstruction,
                Content = content,
                CommonButtons = commonButtons,
                MainIcon = mainIcon
            });
        }
    }
}
