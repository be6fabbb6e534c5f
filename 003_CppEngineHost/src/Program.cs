/*
 * Starts the engine by loading an executable found beside this host and calling its static Run
 * method through reflection, passing on the command-line arguments. Before that, it registers a
 * handler for unhandled exceptions in the domain. The handler writes the exception chain to a temp
 * file named by process id and offers to open it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace CppEngineHost
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            // ReSharper disable once AssignNullToNotNullAttribute
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            
            // Prefers VisualKernel.exe next to this host and falls back to ObraVik.exe when it
            // is absent; the fallback is not checked before loading.
            string visualKernelPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "VisualKernel.exe");
            if (!File.Exists(visualKernelPath))
                visualKernelPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ObraVik.exe");

            // The loaded assembly must contain CppEngineHost.CppEngineHost with a public static
            // Run taking a string array; args is wrapped in an object array so it arrives as that
            // single parameter.
            Type type = Assembly.LoadFile(visualKernelPath).GetType("CppEngineHost.CppEngineHost");
            // ReSharper disable once PossibleNullReferenceException
            // ReSharper disable once AssignNullToNotNullAttribute
            type.GetMethod("Run", BindingFlags.Static | BindingFlags.Public).Invoke(null, new object[] { args });
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;

            if (ex == null || ex is AccessViolationException)
                return;

            // ReSharper disable once AssignNullToNotNullAttribute
            string fileName = string.Format("{0}\\CppEngineHostException{1}.txt", Path.GetTempPath(), Process.GetCurrentProcess().Id);
            using (StreamWriter fs = File.CreateText(fileName))
                DumpExceptionRecursively(fs, ex);

            // Answering Yes hands the text file's path to Process.Start, which opens it with the
            // program associated with that file type.
            if (MessageBox.Show(string.Format("Unhandled exception in CppEngineHost: {0}\r\nPlease check {1} for details. Open it now?", ex.Message, fileName), "CppEngineHost - unhandled exception", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
                Process.Start(fileName);
        }
      
        /// <summary>
        /// Writes the outermost exception first, then each inner one after a heading.
        /// </summary>
        private static void DumpExceptionRecursively(StreamWriter fs, Exception ex)
        {
            fs.WriteLine(ex.Message);
            fs.WriteLine("----------------------");
            fs.Write(ex.StackTrace);

            if (ex.InnerException != null)
            {
                fs.Write("\r\n------------------------------\r\nInner exception:\r\n");
                DumpExceptionRecursively(fs, ex.InnerException);
            }
        }
    }
}
