// Stand-in for the maker's licensing library, which this program does not hold. It always
// refuses: no licence is ever held, and no setting, mode or date changes that.
using System;
using System.Collections.Generic;

namespace Calbevex.BELVIZA.Licensing
{
  public static class License
  {
    public static bool Licensed
    {
      get { return false; }
    }

    /// <summary>
    /// Whether the program runs under licensing; turning it off makes no check pass.
    /// </summary>
    public static bool LicenseRequired { get; set; } = true;

    public static bool CheckFeatureId(string featureId, bool refreshProductKeys)
    {
      return false;
    }

    public static bool CheckFeatureId(string featureId, int count, bool refreshProductKeys)
    {
      return false;
    }

    /// <summary>
    /// No licence term runs, so none expires.
    /// </summary>
    public static bool Expired()
    {
      return false;
    }

    public static bool HasRemainingTime(int minutes)
    {
      return true;
    }

    public static DateTime GetExpireDate()
    {
      return DateTime.MaxValue;
    }

    public static List<string> GetProductKeysInfo()
    {
      return new List<string>();
    }

    public static void Checkin()
    {
    }
  }
}
