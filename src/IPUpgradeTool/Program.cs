/*
 * Entry point that runs the IPUpgradeTool window on a single-threaded apartment thread until it
 * closes.
 */
using System;
using System.Windows.Forms;

namespace JALRATIX.IPUpgradeTool
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new IPUpgradeTool());
        }
    }
}
