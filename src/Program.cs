/*
 * Starts the Windows Forms message loop on an STA thread, with visual styles on, and runs MainForm
 * until it closes.
 */
using System;
using System.Windows.Forms;

namespace XCD_NanoCommander
{
    static class Program
    {
        // Opens the main window
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
