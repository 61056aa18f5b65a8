using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace code
{
    public partial class App : Application
    {

        public App()
        {
            this.Startup += this.Application_Startup;
            this.Exit += this.Application_Exit;
            this.UnhandledException += this.Application_UnhandledException;
            InitializeComponent();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Each key must be present in the init params, or the indexer throws. An empty
            // epsgCode becomes 0, which MainPage treats as no coordinate system. An empty tileSize
            // becomes 512.
            this.RootVisual = new MainPage(e.InitParams["url"],
                                                    e.InitParams["layersID"],
                                                    e.InitParams["scale"],
                                                    e.InitParams["center"],
                                                    Convert.ToInt32(string.IsNullOrEmpty(e.InitParams["epsgCode"]) ? "0" : e.InitParams["epsgCode"]),
                                                    Convert.ToInt32(string.IsNullOrEmpty(e.InitParams["tileSize"]) ? "512" : e.InitParams["tileSize"]));
        }

        private void Application_Exit(object sender, EventArgs e)
        {

        }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {

            // If the app is running outside of the debugger then report the exception using
            // the browser's exception mechanism.
            if (!Debugger.IsAttached)
            {

                // NOTE: This will allow the application to continue running after an exception has been thrown
                // but not handled. 

                e.Handled = true;
                // Setting Handled keeps the application running. The report is queued on the
                // dispatcher to run after this handler returns.
                Deployment.Current.Dispatcher.BeginInvoke(delegate { ReportErrorToDOM(e); });
            }
        }

        private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e)
        {
            try
            {
                string errorMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
                // Double quotes become single quotes and line breaks, \r\n or \n alone, become \n escapes,
                // so the message stays inside the JavaScript string literal built below.
                errorMsg = errorMsg.Replace('"', '\'').Replace("\r\n", "\\n").Replace("\n", "\\n");

                // Any failure while reporting is swallowed, so the error handler cannot raise a
                // second exception.
                System.Windows.Browser.HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight Application " + errorMsg + "\");");
            }
            catch (Exception)
            {
            }
        }
    }
}
