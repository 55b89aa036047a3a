/*
 * Hosts the main window and allows only one running instance through a named mutex, held from
 * construction until the window closes. The constructor sends unhandled exceptions from the
 * dispatcher, the application, the app domain and unobserved tasks into one logging path, which
 * records an error exit code and logs details as JSON. On load it wires the tray icon's menu
 * events to handlers that show the window, open folders in Explorer, manage the autorun shortcut,
 * check for updates or close. It also hides the window when settings ask for it and starts a
 * delayed update check. Closing cleans up the view model, disposes the tray icon and releases the
 * mutex.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using RenneTo.DownloadManager.Business.Managers;
using RenneTo.DownloadManager.Business.Managers.Handlers;
using RenneTo.DownloadManager.Common;
using RenneTo.DownloadManager.Common.Settings;
using RenneTo.DownloadManager.Helpers;
using RenneTo.DownloadManager.Utils.JsonSerialization;
using RenneTo.DownloadManager.ViewModels;
using RenneTo.DownloadManager.ViewModels.Tab;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace RenneTo.DownloadManager
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Static because the static CheckSingleInstance fills it before any instance field is set.
        /// </summary>
        private static Mutex ApplicationMutex;
        private readonly ILogger _logger;
        private readonly IApplicationService _applicationService;
        private readonly IAutoRunRegistrationHandler _autoRunRegistrationHandler;
        private NotifyIconHelper _notifyIcon;
        public MainWindow(ILogger<MainWindow> logger, MainWindowViewModel viewModel, IApplicationService applicationService, 
            IAutoRunRegistrationHandler autoRunRegistrationHandler)
        {
            // Runs before InitializeComponent, so a second instance exits before any UI is
            // created.
            CheckSingleInstance();
            _logger = logger;
            _applicationService = applicationService;
            _autoRunRegistrationHandler = autoRunRegistrationHandler;
            
            InitializeComponent();
            
            // The same logging path is attached to four sources. Dispatcher and application
            // exceptions are marked handled below, while app domain and unobserved task exceptions
            // are only logged.
            Dispatcher.UnhandledException += OnUnhandledException;
            Application.Current.DispatcherUnhandledException += OnUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            DataContext = viewModel;
        }
        
        private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            var errorDetails = SerializeObject(e);
            OnUnhandledException(sender, errorDetails, e.Exception);
            // Marking the exception handled stops WPF from shutting the application down, but the
            // exit code still records the error.
            e.Handled = true;
        }
        
        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var errorDetails = SerializeObject(e);
            OnUnhandledException(sender, errorDetails, (Exception) e.ExceptionObject);
        }
        
        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            var errorDetails = SerializeObject(e);
            OnUnhandledException(sender, errorDetails, e.Exception);
        }
        
        
        private void OnUnhandledException(object sender, string errorDetails, Exception exception)
        {
            // Every handler ends here, so any reported exception leaves UnhandledExceptionError as
            // the exit code unless a later call changes it.
            App.SetApplicationExitCode(ApplicationExitCodes.UnhandledExceptionError);
            Log(sender, errorDetails, exception);
        }
        
        private void Log(object sender, string errorDetails, Exception exception)
        {
            // A separator line at information level marks the start of each error report in the
            // log.
            _logger.LogInformation("====================================================================================================");
            if (!string.IsNullOrWhiteSpace(errorDetails))
            {
                _logger.LogError("Error details: " + errorDetails);
            }
            
            if (!string.IsNullOrWhiteSpace(exception?.Message))
            {
                _logger.LogError("Exception message: " + exception.Message);   
            }
            
            if (sender != null)
            {
                // A string sender is logged as it is. Any other sender is serialized on the UI
                // thread through the dispatcher, where objects owned by that thread can be read.
                // Invoke blocks the calling thread until serialization finishes.
                var senderString = sender is string ? (string)sender : Application.Current.Dispatcher.Invoke(() => SerializeObject(sender));
                
                _logger.LogError("Sender: " + senderString);   
            }
            
            if (exception != null)
            {
                // The exception is serialized the same way, on the UI thread, so reports raised on
                // other threads wait for it.
                var exceptionObject = Application.Current.Dispatcher.Invoke(() => SerializeObject(exception));
                _logger.LogError(exceptionObject);
            }
        }
        
        private static string SerializeObject(object obj)
        {
            var jsonErrors = new List<string>();
            return SerializeObject(obj, jsonErrors);
        }

        private static string SerializeObject(object obj, List<string> jsonErrors)
        {
            var response = JsonSerializerHelper.Serialize(obj);

            return response;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _notifyIcon = new NotifyIconHelper(App.ApplicationTitle, _applicationService);
            _notifyIcon.Show += OnNotifyIconShow;
            _notifyIcon.AppFolder += OnNotifyIconAppFolder;
            _notifyIcon.DataFolder += OnNotifyIconDataFolder;
            _notifyIcon.Exit += OnNotifyIconExit;
            _notifyIcon.AddAutoRun += OnNotifyIconAddAutoRun;
            _notifyIcon.RemoveAutoRun += OnNotifyIconRemoveAutoRun;
            _notifyIcon.CheckUpdates += OnNotifyIconCheckUpdates;
            
            var viewModel = DataContext as MainWindowViewModel;
            viewModel?.FillActiveTab();

            var debugSettings = App.ServiceProvider.GetRequiredService<IOptions<DebugSettings>>();
            // When the options or their value are null, the window starts hidden. It stays visible
            // only when HideOnStartup is false.
            if (debugSettings?.Value?.HideOnStartup ?? true)
            {
                Hide();
            }

            // The startup update check runs on a thread-pool thread after a one-second delay, so
            // loading is not blocked. It passes false, while the tray menu passes true.
            Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(1));
                await viewModel?.CheckUpdates(false);
            });
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
        }

        private void OnClosed(object sender, EventArgs e)
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                viewModel.Cleanup();
            }
            
            _notifyIcon?.Dispose();
            // ReleaseMutex must run on the thread that owns the mutex. That is the window's
            // thread, which created the mutex already owned in the constructor, and the Closed
            // event is raised on it.
            ApplicationMutex.ReleaseMutex();
            ApplicationMutex.Close();
        }

        /// <summary>
        /// Tries to open the named mutex. If opening throws, no instance holds it, so this one
        /// creates it already owned and carries on. If it opens, another instance is running: the
        /// handle is closed, a message is shown and the process exits with the current exit code,
        /// which is 0 unless something set it earlier.
        /// </summary>
        private static void CheckSingleInstance()
        {
            try
            {
                ApplicationMutex = Mutex.OpenExisting(App.ApplicationMutexName);
            }
            catch (Exception)
            {
                ApplicationMutex = new Mutex(true, App.ApplicationMutexName);
                return;
            }

            if (ApplicationMutex != null)
            {
                ApplicationMutex.Close();
                MessageBox.Show("Second instance is not allowed", App.ApplicationMutexName);
                Environment.Exit(App.ApplicationExitCode);
            }
        }

        internal void OnNotifyIconShow(object sender, EventArgs e)
        {
            // Show followed by Activate restores a hidden window and brings it to the front.
            Application.Current.MainWindow.Show();
            Application.Current.MainWindow.Activate();
        }

        private static void Hide()
        {
            Application.Current.MainWindow.Hide();
        }

        private void OnNotifyIconAppFolder(object sender, EventArgs e)
        {
            // Opens the application directory. The handler below opens the data directory instead.
            Process.Start("explorer.exe", FilePaths.AppDir);
        }

        private void OnNotifyIconDataFolder(object sender, EventArgs e)
        {
            Process.Start("explorer.exe", FilePaths.BaseDir);
        }
        
        private void OnNotifyIconExit(object sender, EventArgs e)
        {
            Close();
        }

        private void OnNotifyIconAddAutoRun(object sender, EventArgs e)
        {
            _autoRunRegistrationHandler.RegisterApp();
        }

        private void OnNotifyIconRemoveAutoRun(object sender, EventArgs e)
        {
            var launchShortcut = _applicationService.GetAutoRunLnkName();
            // The shortcut is deleted only if it exists, so removing autorun a second time does
            // nothing.
            if (File.Exists(launchShortcut))
            {
                File.Delete(launchShortcut);
            }
        }
        
        private void OnNotifyIconCheckUpdates(object sender, EventArgs e)
        {
            var mainWindowViewModel = DataContext as MainWindowViewModel;
            // Runs on the thread pool with true, unlike the automatic check on load, which passes
            // false.
            Task.Run(async () => await mainWindowViewModel.CheckUpdates(true));
        }
        
        private void OnApplicationTitlePreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only for the left button, because it requires that button to be
            // pressed.
            if (e.ChangedButton == MouseButton.Left)
            {
                Application.Current.MainWindow.DragMove();
            }
        }

        private void OnTabPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The casts assume the handler is attached to a Border whose DataContext is a
            // TabViewModel. Any other element throws InvalidCastException.
            var tabBorder = (System.Windows.Controls.Border) sender;
            var tabViewModel = (TabViewModel) tabBorder.DataContext;

            if (DataContext is MainWindowViewModel viewModel)
            {
                viewModel.ChangeActiveTab(tabViewModel.TabType);
            }
        }
    }
}
