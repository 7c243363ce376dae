/*
 * Entry point that creates a Demo, runs it only if Init succeeds, and disposes it on exit.
 */
using System;
using System.Windows.Forms;
using static System.Console;

namespace Syvidor.Daltavia.Stubble
{
    class Program
    {
        /// <summary>
        /// The dialogs and windows used by Demo require a single-threaded apartment.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            using (var demo = new Demo())
            {
                // Exit code 1 covers failed Init, including extraction-only runs.
                return demo.Init(args) ? demo.Run() : 1;
            }
        }

        /// <summary>
        /// Only logs to the console; termination still proceeds.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            WriteLine("An unhandled exception occurred: {0}", e.ExceptionObject);
        }
    }
}
