/*
 * Declares the form's shell32 ShellExecute import and the empty scroll handler that the designer's
 * InitializeComponent attaches to the Scroll event.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO.Ports;

namespace AldeZo
{
    public partial class GlobalForm : Form
    {
        [DllImport("shell32.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShellExecute(IntPtr hwnd, string lpOperation, string lpFile, string lpParameters, string lpDirectory, int nShowCmd);

        private void GlobalForm_Scroll(object sender, ScrollEventArgs e)
        {
        }
    }
}
