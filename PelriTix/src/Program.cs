/*
 * Turns on visual styles and then runs the Windows Forms message loop with the main analysis form
 * until that form closes.
 */
using System;
using System.Windows.Forms;
using Gurock.SmartInspect;
using Gurock.SmartInspect.SDK;
using PelriTix.Properties;

namespace PelriTix
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Both settings must be made before any window is created, so they come before frmMain
            // is constructed.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmMain());                
        }
    }
}
