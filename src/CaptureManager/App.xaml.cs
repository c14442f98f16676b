using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.TaskScheduler;
using Calbevex.BELVIZA.Utilities;

namespace Calbevex.BELVIZA.CaptureManager
{
  /// <summary>
  /// Interaction logic for App.xaml
  /// </summary>
  public partial class App : Application
  {
    public App()
    {
      // The application stays alive until the last window closes; the crash handlers below force
      // Shutdown instead.
      ShutdownMode = ShutdownMode.OnLastWindowClose;

      AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
      this.Dispatcher.UnhandledException += Dispatcher_UnhandledException;
      // Both handlers are attached to the same dispatcher event, so each UI thread exception is
      // logged twice and marked handled, which keeps the process running with no restart.
      DispatcherUnhandledException += App_DispatcherUnhandledException;
      System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
      string culture = ConfigurationManager.AppSettings["Culture"];
      if(!string.IsNullOrEmpty(culture))
      {
        // An unknown culture name throws CultureNotFoundException here, inside the App
        // constructor, before any handler can recover it.
        Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
      }
      else
      {
        // Without a configured culture, interface text follows the formatting culture rather than
        // the system UI language.
        Thread.CurrentThread.CurrentUICulture = CultureInfo.CurrentCulture;
      }
    }

    /// <summary>
    /// One copy at a time: when another copy of the program runs, this one shuts down without
    /// creating its window.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
      base.OnStartup(e);
      if (SingleAppInstance.IsAlreadyRunning())
      {
        Shutdown();
      }
      else
      {
        StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
      }
    }

    private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
      Log.WriteError(this.GetType() + " - TaskScheduler_UnobservedTaskException" + Environment.NewLine + e.Exception.Message + Environment.NewLine + e.Exception.StackTrace);
      Log.WriteInformation("Scheduling Restart Service...");
      // The restart is registered before Shutdown so the task already exists when this process
      // exits.
      RestartTask();
      // This event is raised on the finalizer thread, and Shutdown must run on the UI thread.
      App.Current.Dispatcher.BeginInvoke(new System.Action(() => App.Current.Shutdown()));
    }

    /// <summary>
    /// Non UI thread exception event handler
    /// Unhandled exceptiopns that occur on non-UI threads raise an event. Unlike exceptions on the UI thread, unhandled exceptions dont' shut 
    /// down the application. Neither do they cause datac loss. You'll see a wrning marl on the Output window.
    /// In release mode don't subscribe to this event -> it would break the .Net application crash dialog. But in release mode you should
    /// already have this method in places (TOP LEVEL METHODS ON NEW THREAD DELEGATES).
    /// As a convention to prevent this common cause of multithreading bugs, prefix all top-level method on thread delegates with "OnXXXXX" where XXXX is a description in PascalCase.
    /// All exceptions should be handled in these methods. This is preferred to ismply putting global catch-all exception handers. 
    /// Create global handlers such as this IN ADDITION
    ///
    /// When restarting the application you cannot use Windows Service Controller because the new service will still be off as it has not finished shutting down yet.
    /// SCHEDULE RESTART USING Windows Scheduler
    /// Task Scheduler counts time using local computer time.
    /// https://msdn.microsoft.com/en-us/library/ms135482.aspx
    /// Windows Task Scheduler Manager .NET Library
    /// https://taskscheduler.codeplex.com/
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      // ExceptionObject need not derive from Exception; in that case ex is null and the log line
      // below throws.
      Exception ex = e.ExceptionObject as Exception;

      Log.WriteError(this.GetType() + " - CurrentDomain_UnhandledException - Uncaught Thread Exception" + Environment.NewLine + ex.Message + Environment.NewLine + ex.StackTrace);
      Log.WriteInformation("Scheduling Restart Service...");

      RestartTask();

      // Application Ends
      App.Current.Shutdown();
    }

    /// <summary>
    /// UI thread exception event handler
    /// Unhandled exceptions that occur on the application's main UI thread are extremely easy to deal with because .NET provides an event that fires when they occur. 
    /// What's more, it suspends the application rather than shutting down the process outright, giving you the opportunity to prevent the
    /// application shutting down and allow the user to continue working. You then log/handle the error as appropriate.
    /// Handled - determines if this exception thrown by the dispatcher should be handled by the developer and act that an exception was actually thrown or
    /// simply indicate that the application should act as if no excepiton was thrown at all.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
      Log.WriteError(this.GetType() + " - Dispatcher_UnhandledException" + Environment.NewLine + e.Exception.Message + Environment.NewLine + e.Exception.StackTrace);
      // Marking the exception handled keeps the application running after a UI thread failure.
      e.Handled = true;
    }

    private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
      Log.WriteError(this.GetType() + " - App_DispatcherUnhandledException" + Environment.NewLine + e.Exception.Message + Environment.NewLine + e.Exception.StackTrace);
      e.Handled = true;
    }

    private void RestartTask()
    {
      // http://msdn.microsoft.com/en-us/library/windows/desktop/aa383594(v=vs.85).aspx
      using (TaskService ts = new TaskService())
      {
        TaskDefinition td = ts.NewTask();
        td.RegistrationInfo.Description = "Restart Service";

        // Set trigger to occur once, 29 seconds from now
        DateTime time = DateTime.Now.AddSeconds(29);
        // The trigger is in local time, so the relaunch fires about 29 seconds after the crash
        // unless the clock changes in between.
        td.Triggers.Add(new TimeTrigger(time));
        // Each restart appends a line with the crash time and the planned relaunch time in
        // sortable format, for example "2000-01-01T12:00:00  Restart Plugin Service Scheduled at:
        // 2000-01-01T12:00:29".
        File.AppendAllText(Path.Combine(Environment.CurrentDirectory, "Calbevex.BELVIZA.Service.Recovery.txt"), String.Format("{0:s}  Restart Plugin Service Scheduled at: {1:s}" + Environment.NewLine, DateTime.Now, time));
        // The program file itself is relaunched, with no arguments.
        td.Actions.Add(new ExecAction(Process.GetCurrentProcess().MainModule.FileName, null, Environment.CurrentDirectory));
        // Registering under a fixed name replaces any earlier recovery task of the same name
        // instead of adding another.
        ts.RootFolder.RegisterTaskDefinition(@"Calbevex Service Recovery", td);
      }
    }
  }
}
