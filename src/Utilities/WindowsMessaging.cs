/*
 * Declares the wtsapi32 calls that start and stop session notifications for a window handle; each
 * returns false on failure.
 */
using System;
using System.Runtime.InteropServices;

namespace Calbevex.BELVIZA.Utilities
{
  /// <summary>
  /// Session change notifications (WM_WTSSESSION_CHANGE) for a window.
  /// </summary>
  internal static class WindowsMessaging
  {
    [DllImport("wtsapi32.dll", SetLastError = true)]
    public static extern bool WTSRegisterSessionNotification(IntPtr hWnd, int dwFlags);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    public static extern bool WTSUnRegisterSessionNotification(IntPtr hWnd);
  }
}
