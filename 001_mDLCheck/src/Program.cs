using System;
using System.Windows.Forms;

namespace mDLCheck
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on its UI thread, hence STAThread on Main.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
