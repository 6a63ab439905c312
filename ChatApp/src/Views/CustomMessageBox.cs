using System.Windows;

namespace ChatApp.Views
{
    /// <summary>
    /// Shows a message modal over the window that asks for it.
    /// </summary>
    public static class CustomMessageBox
    {
        public static void Show(string text, Window owner)
        {
            MessageBox.Show(owner, text);
        }
    }
}
