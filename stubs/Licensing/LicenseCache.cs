// Stand-in for the maker's licensing library, which this program does not hold: the licence cache
// is off.
using System;

namespace Calbevex.BELVIZA.Licensing
{
  public class LicenseCache
  {
    public static bool Enabled
    {
      get { return false; }
    }

    public static int CacheIntervalInHours { get; set; } = 4;

    public LicenseCache(string featureId, Action refresh, int delayInMinutes, int intervalInMinutes, bool start)
    {
    }
  }
}
