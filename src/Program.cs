/*
 * Starts the program: one main window on an STA thread.
 */
using System.Windows.Forms;

namespace IconDoctor;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
