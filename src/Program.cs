using System;
using System.Windows.Forms;

namespace PririNix
{
    internal static class Program
    {
        // STA, as WinForms and the WebView2 windows require.
        [STAThread]
        private static void Main()
        {
            Application.Run(new TrayAppContext());
        }
    }
}
