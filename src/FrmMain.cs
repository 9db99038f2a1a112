/*
 * Runs the print task for the form's lifetime: loading the form starts it on one shared PrintTask,
 * and closing the form stops it.
 */
using System;
using System.Windows.Forms;

namespace PelvaRia
{
    public partial class FrmMain : Form
    {
        private PrintTask printTask = new PrintTask();

        public FrmMain()
        {
            InitializeComponent();
        }

        private void FrmMain_Load(object sender, EventArgs e)
        {
            printTask.OnStartPrint();
        }

        private void FrmMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            printTask.OnStopPrint();
        }
    }
}
