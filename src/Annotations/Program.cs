/*
 * Starts the Windows Forms program: every unhandled exception, on the UI thread or any other, goes
 * to ReportFatal, which logs it, shows an error box and exits. Before the main window runs, the
 * log directory is prepared.
 */
using System;
using App.Text;
using ZalreLor;

namespace Annotations {
    internal static class Program {
        [STAThread]
        static void Main() {
            // CatchException sends UI-thread exceptions to ThreadException instead of the default
            // dialog, and it has to be set before any window is created.
            System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);
            System.Windows.Forms.Application.ThreadException += (ds, ex) => {
                ReportFatal(StringTable.ThreadExceptionContext(), ex.Exception);
                System.Windows.Forms.Application.Exit();
            };
            AppDomain.CurrentDomain.UnhandledException += (ds, ex) => {
                // ExceptionObject need not be an Exception, so the cast can yield null, which
                // ReportFatal handles.
                ReportFatal(StringTable.UnhandledExceptionContext(), ex.ExceptionObject as Exception);
                System.Windows.Forms.Application.Exit();
            };
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            AppLog.Initialize();
            var db = AppLog.GetDirectory();
            // The log directory must exist before its path is published through an environment
            // variable for the rest of this process.
            System.IO.Directory.CreateDirectory(db);
            Environment.SetEnvironmentVariable(StringTable.StringAt40(), db);
            try {
                System.Windows.Forms.Application.Run(new MainWindow());
            }
            catch (Exception ex) {
                ReportFatal(StringTable.StringAt41(), ex);
            }
        }

        static void ReportFatal(string context, Exception e) {
            AppLog.Error(context, e);
            // A null exception or a blank message falls back to a fixed text, so the box never
            // opens without a message.
            System.Windows.Forms.MessageBox.Show((e == null || string.IsNullOrWhiteSpace(e.Message)
                    ? StringTable.StringAt42()
                    : e.Message) +
                StringTable.StringAt43(), StringTable.StringAt44(), System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Hand);
        }
    }
}
