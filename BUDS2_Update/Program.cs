/*
 * Runs the Start form as the application's message loop on an STA thread, handing it the
 * command-line arguments.
 */
using System;
using System.Windows.Forms;

namespace BUDS2
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new Start(args));
        }
    }
}
