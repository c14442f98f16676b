using System;
using System.Configuration;

namespace Calbevex.BELVIZA.Utilities
{
  internal static class Globals
  {
    /// <summary>
    /// Set by the appSettings key Debug ("true"); the service logs its calls only then.
    /// </summary>
    public static bool Debug = string.Equals(ConfigurationManager.AppSettings["Debug"], "true", StringComparison.OrdinalIgnoreCase);
  }
}
