/*
 * Parses the command line into ApplicationContext, sets up console logging, runs the licence
 * server and blocks the main thread until Ctrl+C, then stops the server.
 */
using System;
using System.Threading;
using log4net.Config;
using log4net.Core;
using WuLiTools.Application;

namespace NormeVex
{
    /// <summary>
    /// Starts the licence server: "--verbose" logs debug output and enables the debug page,
    /// "--instance NAME" keeps this instance's files apart. Runs until Ctrl+C.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var launchArgs = new ApplicationLaunchArgs();
            // Unknown arguments are ignored, and a final "--instance" with no name after it is
            // skipped.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--verbose")
                {
                    launchArgs.Verbose = true;
                }
                else if (args[i] == "--instance" && i + 1 < args.Length)
                {
                    launchArgs.InstanceName = args[++i];
                }
            }
            // Set first so that file names built later through ApplicationFileNameBuilder include
            // the instance name.
            ApplicationContext.ApplicationLaunchArgs = launchArgs;

            BasicConfigurator.Configure();
            log4net.LogManager.GetRepository().Threshold = launchArgs.Verbose ? Level.Debug : Level.Info;

            using var licenceManager = new LicenceManager();
            licenceManager.StartServer();

            using var stopEvent = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the default termination lets Main go on to StopServer and the using
                // disposals instead of the process ending at once.
                e.Cancel = true;
                stopEvent.Set();
            };
            stopEvent.WaitOne();

            licenceManager.StopServer();
        }
    }
}
