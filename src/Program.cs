/*
 * Starts the Windows Forms application on an STA thread with visual styles, running Form1 until it
 * closes.
 */
using System;
using System.Windows.Forms;

namespace DravaVo
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
