// Stand-in for BUDS2.exe and its installer BUDS2_Setup.exe, outside programs that the updater only
// starts: it records that it was started (its own path, its arguments, its working folder) by
// appending a line to started.txt in its working folder.
using System;
using System.IO;
using System.Reflection;

namespace BUDS2
{
    static class Program
    {
        static void Main(string[] args)
        {
            File.AppendAllText("started.txt", Assembly.GetEntryAssembly().Location + " [" + string.Join(" ", args) + "] in " + Environment.CurrentDirectory + Environment.NewLine);
        }
    }
}
