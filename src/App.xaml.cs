/*
 * Sets up process-wide behavior for this WPF application. A static constructor fixes the culture
 * used for resources and threads, and hooks assembly resolution so dependent DLLs can be loaded
 * from resources embedded in this executable. On startup a named global mutex lets only one
 * instance run: a second instance shows a warning and shuts down, and the first keeps the mutex
 * until OnExit releases it. Unhandled dispatcher exceptions are logged and marked handled.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Management;
using System.Reflection;
using System.IO;
using log4net;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Security.Principal;
using SbxWizard.Resources;

[assembly: log4net.Config.XmlConfigurator(Watch = true)]

namespace SbxWizard
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static string CompanyName
        {
            get {
                return Strings.CompanyName;
            }
        }

        public static bool IsTrend
        {
            get
            {
                // True when the localized company name contains a fixed marker string.
                return CompanyName.Contains("AlmeZo");
            }
        }

        public static bool IsDDD
        {
            get
            {
                bool test = false;
                try
                {
                    test = true;
                }
                catch
                {
                }
                return test;
            }
        }

        static App()
        {
            // The generated Strings resources and both thread cultures get the same CultureInfo,
            // so text lookups and formatting agree on the startup thread.
            CultureInfo ci = new CultureInfo(CultureInfo.CurrentCulture.Name);

            Strings.Culture = ci;
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;

            // The handler is registered in the static constructor so it is in place before any
            // code needs an assembly that cannot be found on disk.
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
        }

        private static Assembly OnResolveAssembly(object sender, ResolveEventArgs e)
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = new AssemblyName(e.Name);

            var dllName = assemblyName.Name + ".dll";
            // Matching is by suffix. For a request named "log4net, Version=…", dllName is
            // "log4net.dll", any embedded resource ending in that name qualifies, and First takes
            // the first one listed.
            var resources = executingAssembly.GetManifestResourceNames().Where(s => s.EndsWith(dllName));
            if (resources.Any())
            {
                var resourceName = resources.First();
                using (Stream stream = executingAssembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null) return null;
                    // The buffer is sized to the whole resource, so the assembly is loaded from
                    // memory in one block.
                    var block = new byte[stream.Length];
                    try
                    {
                        stream.Read(block, 0, block.Length);
                        return Assembly.Load(block);
                    }
                    catch (IOException)
                    {
                        // Returning null lets the runtime report its normal load failure instead
                        // of this handler throwing.
                        return null;
                    }
                    catch (BadImageFormatException)
                    {
                        return null;
                    }
                }
            }
            return null;
        }

        private Mutex _instanceMutex;
        protected override void OnStartup(StartupEventArgs e)
        {
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            bool first_run = false;

            // Passing initiallyOwned true means first_run reports whether this call created the
            // mutex. The "Global\\" prefix makes the name visible across sessions.
            _instanceMutex = new Mutex(true, "Global\\ControlPanel", out first_run);

            if (!first_run)
            {
                // This instance does not own the mutex, so its handle is closed without a release,
                // and the field is nulled for OnExit.
                _instanceMutex.Close();
                _instanceMutex = null;
                MessageBox.Show(Strings.Error_Wizard_Multi_Instance, "Warning");
                Current.Shutdown();
                return;
            }
            _log.Info(string.Format("Start Sandbox Preparation Tool, current culture is {0}", CultureInfo.CurrentCulture.Name));
            // The base startup runs only for the first instance.
            base.OnStartup(e);
        }

        public static String Version
        {
            get
            {
                Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(asm.Location);
                return fvi.FileVersion;
            }
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            _log.Error(string.Format(" {0},\n StackTrace: {1}", e.Exception.Message, e.Exception.StackTrace));
            // Marking the exception handled stops WPF from terminating the application after it is
            // logged.
            e.Handled = true;
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            _log.Info("Terminal Sandbox Preparation Tool");
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The field is null when this was a second instance, so release is attempted only by
            // the instance that acquired the mutex.
            if (_instanceMutex != null)
                _instanceMutex.ReleaseMutex();
            base.OnExit(e);
        }
    }
}
