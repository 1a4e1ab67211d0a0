/*
 * Runs a DisplayWindow as the main form; the process exits when it closes.
 */
using System;
using System.Windows.Forms;

namespace DisplayStateGUI
{
    static class Program
    {
        // The main entry point for the application.
        [STAThread]
        static void Main()
        {
            Application.Run(new DisplayWindow());
        }
    }
}
