/*
 * Starts the launcher by enabling visual styles and then running MainForm's message loop until the
 * window closes.
 */
using System;
using System.Windows.Forms;

namespace MelreTix
{
    /// <summary>Entry point: opens the launcher window.</summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
