/*
 * Starts the WinForms application with default configuration and runs MainForm.
 */
using System;
using System.Windows.Forms;

namespace PTPCheck;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
