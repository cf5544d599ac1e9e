/*
 * Stand-in for the real LinuxLauncher, which is not part of this project. The setup embeds its build
 * as payload.zip, so an install has a LinuxLauncher.exe to copy, start and find running. Its one
 * window stays open until closed.
 */
using System;
using System.Windows.Forms;

namespace LinuxLauncher
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Form { Text = "LinuxLauncher" });
        }
    }
}
