namespace Calbevex.BELVIZA.CaptureManager
{
  using System;
  using System.IO;
  using System.Reflection;
  using System.Threading;

  /*this class provides the ability to determine if the current process is the first instance of the executing assembly*/
  // http://stackoverflow.com/questions/184084/how-to-force-c-sharp-net-app-to-run-only-one-instance-in-windows
  internal class SingleAppInstance
  {
    private static Mutex Mutex;
    /*returns false if the current application is the first instance, otherwise returns true*/
    public static bool IsAlreadyRunning()
    {
      System.Boolean ownsMutex;
      String assemblyName = Assembly.GetExecutingAssembly().Location;
      FileSystemInfo fileInfo = new FileInfo(assemblyName);
      String executableName = fileInfo.Name;
      
      try
      {
        // The name must stay the same across builds, or copies of different builds would not see
        // each other as running.
        String mutexName = "Global\\" + executableName;   // never change!
        Mutex = new Mutex(true, mutexName, out ownsMutex);
        if (ownsMutex == true)    // if owned, must release
        {
          // The mutex is released at once, so this only tests for another holder; a second copy is
          // detected only while another process owns it.
          Mutex.ReleaseMutex();
        }
      }
      catch (UnauthorizedAccessException)
      {
        // Access denied means another session created the mutex, so it counts as already running.
        ownsMutex = false;
      }
      return (ownsMutex==false); 
    }
  }
}
