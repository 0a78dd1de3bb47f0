using System;
using System.Windows.Forms;

namespace PelvoLia
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // The main form loads its settings in its constructor, so the first-run prompts appear
            // before the window is shown.
            Application.Run(new MainForm());
        }
    }
}
