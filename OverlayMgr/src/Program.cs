/*
 * Starts the program, running MainForm on an STA thread until its window closes.
 */
using System;
using System.Windows.Forms;

namespace OverlayMgr
{
    static class Program
    {
        /// <summary>
        /// Runs the main window
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Called before MainForm creates its controls, so they draw with visual styles.
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
