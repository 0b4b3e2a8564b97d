/*
 * Starts the WPF application only if no other process holds the same single-instance key, runs it,
 * then releases that hold. At startup it hooks a process-wide handler that reports any unhandled
 * exception through ApiHelper and shows it in a message box.
 */
using VelsaNor.Models;
using System;
using System.Windows;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Shell;
using System.Collections.Generic;

namespace VelsaNor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, ISingleInstanceApp
    {
        private const string Unique = "VelsaNor";

        [STAThread]
        public static void Main()
        {
            // Only the first process to claim the key builds and runs the App; a later launch
            // skips this block and Main returns, ending that process.
            if (SingleInstance<App>.InitializeAsFirstInstance(Unique))
            {
                var application = new App();

                application.InitializeComponent();
                application.Run();

                // Allow single instance code to perform cleanup operations
                SingleInstance<App>.Cleanup();
            }
        }

		/// <summary>
		/// Arguments passed on from a second launch are ignored; returning true only acknowledges
		/// them.
		/// </summary>
		public bool SignalExternalCommandLineArgs(IList<string> args)
		{
			return true;
		}

		protected override void OnStartup(StartupEventArgs e)
        {
            // Hooked before base.OnStartup, so exceptions raised during the rest of startup also
            // reach the handler.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            base.OnStartup(e);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            string exceptionMessage = e.ExceptionObject.ToString();

            // The full ToString text, trace included, becomes the message of a new unthrown
            // exception, so the report carries the original trace in its message while its own
            // StackTrace is null and logged as "none".
            Classes.ApiHelper.HandleExceptionAsync(new Exception(exceptionMessage), "App.xaml.cs.CurrentDomain_UnhandledException()");

            MessageBox.Show(exceptionMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {

        }
    }
}
