/*
 * Starts the application as a single instance, logs the exceptions it observes, and seeds the
 * authenticated-device setting from the first command-line argument. The constructor hooks four
 * exception events and an assembly-resolve handler before OnStartup runs. OnStartup starts the log
 * channel and claims a named mutex. Only the first holder goes on: it clears AuthenticatedDevice,
 * may restore it from the argument, and opens MainWindow.xaml. OnExit releases the mutex, which
 * only the first instance keeps.
 */
using Quavilor.Data.Json;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Authentication.Identity;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace IxvaLor
{
    public partial class App : Application
    {
        private const string IxvaLorLogChannelName = "ValnoRiaConnectionManagerService_Channel";
        private const string IxvaLor = "IxvaLor";
        private const string IxvaLorStartupUriString = "MainWindow.xaml";
        private const string DeviceId = "DeviceId";
        private const string ExceptionLogPrefix = "Exception : ";
        private const string SystemComponentModelAnnotations = "System.ComponentModel.Annotations";
        private const string SystemComponentModelAnnotationsAssemblyName = "System.ComponentModel.Annotations, Version=4.2.1.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
        /// <summary>
        /// Holds the named mutex while this process is the first instance. It is set to null in a
        /// second instance so OnExit does not release a mutex it never owned, which
        /// Mutex.ReleaseMutex would reject with an exception.
        /// </summary>
        private Mutex instanceMutex = null;

        public App()
        {
            this.RegisterExceptionEvents();
            this.ReadyAssemblyRedirect();
        }

        private void RegisterExceptionEvents()
        {
            // First-chance notifications fire for every thrown exception, including ones caught
            // later, so the log also records exceptions that were handled.
            AppDomain.CurrentDomain.FirstChanceException += this.CurrentDomain_FirstChanceException;
            AppDomain.CurrentDomain.UnhandledException += this.CurrentDomain_UnhandledException;
            this.Dispatcher.UnhandledException += this.Dispatcher_UnhandledException;
            this.DispatcherUnhandledException += this.App_DispatcherUnhandledException;
        }

        private void CurrentDomain_FirstChanceException(object sender, FirstChanceExceptionEventArgs e)
        {
            Exception exception = e.Exception;
            LogManager.Instance.Write(ExceptionLogPrefix + exception?.ToString());
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; in that case the cast gives null and only
            // the prefix is logged.
            Exception exception = e.ExceptionObject as Exception;
            LogManager.Instance.Write(ExceptionLogPrefix + exception?.ToString());
        }

        /// <summary>
        /// Neither dispatcher handler sets Handled, so logging here does not stop WPF's default
        /// handling of the exception.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Exception exception = e.Exception;
            LogManager.Instance.Write(ExceptionLogPrefix + exception?.ToString());
        }

        private void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Exception exception = e.Exception;
            LogManager.Instance.Write(ExceptionLogPrefix + exception?.ToString());
        }

        private void ReadyAssemblyRedirect()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args)
                => this.GetSystemComponentModelAnnotationsAssembly(args.Name);
        }

        private Assembly GetSystemComponentModelAnnotationsAssembly(string name)
        {
            // A request for any version matches by this simple-name prefix and is answered with
            // the one fixed full name. A non-matching request returns null, so resolution carries
            // on as if this handler were absent.
            if (name.StartsWith(SystemComponentModelAnnotations))
            {
                LogManager.Instance.Write("Load System.ComponentModel.Annotations");
                return Assembly.Load(SystemComponentModelAnnotationsAssemblyName);
            }

            return null;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            LogManager.Instance.Start(IxvaLorLogChannelName);

            // A second instance has already called Shutdown. Returning here skips both StartupUri
            // and base.OnStartup, so no window opens.
            if (!this.TryCreateMutex())
            {
                return;
            }

            try
            {
                // Cleared first so that a missing, non-matching or unparsable argument leaves
                // AuthenticatedDevice null rather than holding a stale value.
                this.InitializeAuthenticatedDevice();

                if (e?.Args == null)
                {
                    return;
                }

                // Only the first argument is read. FirstOrDefault gives null for an empty array,
                // and HasPreviouslyAuthenticatedDevice rejects null.
                string previousAuthenticatedDevice = e.Args.FirstOrDefault();

                if (this.HasPreviouslyAuthenticatedDevice(previousAuthenticatedDevice))
                {
                    this.SetAuthenticatedDevice(previousAuthenticatedDevice);
                }
            }
            catch (Exception exception)
            {
                // A deserialization failure lands here and is only logged, while startup still
                // continues through finally.
                LogManager.Instance.Write(ExceptionLogPrefix + exception);
            }
            finally
            {
                // Placed in finally so the main window opens even after the early return for null
                // args or a caught exception.
                this.StartupUri = new Uri(IxvaLorStartupUriString, UriKind.RelativeOrAbsolute);
                base.OnStartup(e);
            }
        }

        private bool TryCreateMutex()
        {
            // The named mutex is taken as initially owned; onlyOneInstance is false when another
            // process already holds the name "IxvaLor".
            this.instanceMutex = new Mutex(true, IxvaLor, out bool onlyOneInstance);
            // When the name already exists, the calling thread is not granted ownership even
            // though true was passed, so the mutex is dropped and the app shuts down.
            if (!onlyOneInstance)
            {
                this.InitializeMutexAndShutDown();
                return false;
            }

            return true;
        }

        private void InitializeMutexAndShutDown()
        {
            this.instanceMutex = null;
            Current.Shutdown();
        }

        private void InitializeAuthenticatedDevice()
        {
            AuthenticationLocalSettings.AuthenticatedDevice = null;
        }

        private bool HasPreviouslyAuthenticatedDevice(string previousAuthenticatedDevice)
        {
            if (string.IsNullOrEmpty(previousAuthenticatedDevice))
            {
                return false;
            }

            LogManager.Instance.Write("Args : " + previousAuthenticatedDevice);
            // This is a substring test only. An argument such as a JSON object with a DeviceId
            // property passes, while any text lacking those eight characters is rejected before
            // deserialization is tried.
            return previousAuthenticatedDevice.Contains(DeviceId);
        }

        private void SetAuthenticatedDevice(string previousAuthenticatedDevice)
        {
            AuthenticationLocalSettings.AuthenticatedDevice = JsonDataSerializer.Deserialize<AuthenticatedDeviceInfo>(previousAuthenticatedDevice);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            this.ReleaseMutex();
            base.OnExit(e);
        }

        private void ReleaseMutex()
        {
            if (this.instanceMutex != null)
            {
                this.instanceMutex.ReleaseMutex();
            }
        }
    }
}
