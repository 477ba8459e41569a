/*
 * Starts the application on a single-threaded apartment thread and runs the forum window until it
 * closes.
 */
using System;
using System.Windows.Forms;

namespace SkyForum;

static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new ForumWindow());
    }
}
