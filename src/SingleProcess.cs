using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace PelvaRia
{
    public class SingleProcess
    {
        /// <summary>
        /// Ends this process when another process of one of these names already runs.
        /// </summary>
        public static void Singling(string[] names)
        {
            int currentId = Process.GetCurrentProcess().Id;
            foreach (string name in names)
            {
                foreach (Process process in Process.GetProcessesByName(name))
                {
                    if (process.Id != currentId)
                    {
                        MessageBox.Show(string.Format("{0} is already running.", name));
                        Environment.Exit(0);
                    }
                }
            }
        }
    }
}
