using System;
using System.Windows.Threading;

namespace Calbevex.BELVIZA.Utilities
{
  internal static class Utils
  {
    /// <summary>
    /// Lets the dispatcher run its pending work down to Background priority, so that the window
    /// paints what was just set before slow work blocks the UI thread.
    /// </summary>
    public static void DoEvents()
    {
      Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
    }
  }
}
