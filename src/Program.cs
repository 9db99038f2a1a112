/*
 * Starts the Windows Forms application: it calls SingleProcess.Singling with the product name,
 * then runs FrmMain on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace PelvaRia
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            SingleProcess.Singling(new string[] { Application.ProductName });
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FrmMain());
        }
    }
}
