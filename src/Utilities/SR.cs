using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Threading;


namespace Calbevex.BELVIZA.Utilities
{
  /// <summary>
  /// Resolves localized text through whichever "Strings" resource class the static constructor
  /// finds first; every lookup uses the calling thread's CurrentUICulture.
  /// </summary>
  internal class SR
  {
    /// <summary>
    /// Searches for the Strings resource class name and extracts the ResourceManager 
    /// for reference in the GetString method
    /// </summary>
    private static ResourceManager ResourceManager;
    static SR( )
    {
      Assembly executingAssembly = Assembly.GetExecutingAssembly();
      Type[] types = executingAssembly.GetTypes();
      foreach(Type type in types)
      {
        // Matching is by suffix only, so the first type in reflection order whose full name ends
        // in "Strings" wins, and a nested or unrelated type with that suffix could be picked.
        if (type.FullName.EndsWith("Strings"))
        {
          ResourceManager = new ResourceManager( type.FullName, executingAssembly );
          return;
        }
      }

      // Thrown from a static constructor, this surfaces as a TypeInitializationException on first
      // use of SR, and every later use of SR fails the same way.
      throw new Exception( "No Resource found with Strings" );
    }

    /// <summary>
    /// retrieves the String from the Strings resource file based on passed in currentUICulture.
    /// </summary>
    /// <param name="stringID">The string name from Strings.Designer.resx</param>
    /// <returns></returns>
    public static string GetString( string stringID )
    {
      CultureInfo currentUICulture = Thread.CurrentThread.CurrentUICulture;
      string str = ResourceManager.GetString( stringID, currentUICulture );

      // A missing key is logged on every call and the null or empty result is returned as is, so
      // callers must cope with an empty value.
      if( string.IsNullOrEmpty( str ) )
      {
        Log.WriteError( string.Format( "Missing string resource: {0}.\nAssembly: {1}.", stringID, Assembly.GetExecutingAssembly().FullName ) );
      }

      return str;
    }

    /// <summary>
    /// Used to verify if a string is in the SR file before using it
    /// </summary>
    /// <param name="text">string used to check in the SR file</param>
    /// <returns>string from SR file or original string</returns>
    public static string GetOrReturnString(string text)
    {
      // Null or whitespace input is returned unchanged without a lookup, and a key with no entry
      // returns the key itself, so nothing is logged here.
      if (!string.IsNullOrWhiteSpace(text))
      {
        CultureInfo currentUICulture = Thread.CurrentThread.CurrentUICulture;
        string str = ResourceManager.GetString(text, currentUICulture);

        if (!string.IsNullOrEmpty(str))
        {
          text = str;
        }
      }

      return text;
    }
  }

  /// <summary>
  /// Indicated the Category is used for Localization and therefore needs to be searched in SR
  /// </summary>
  [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
  internal class SRCategoryAttribute : CategoryAttribute
  {
    public SRCategoryAttribute(string stringID) 
      : base(stringID)
    {

    }

    protected override string GetLocalizedString(string stringID)
    {
      return SR.GetString(stringID);
    }
  }

  /// <summary>
  /// Indicated the Default Value is used for Localization and therefore needs to be searched in SR
  /// </summary>
  [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
  internal class SRDefaultValueAttribute : DefaultValueAttribute
  {
    /// <summary>
    /// The lookup runs when the attribute is constructed, under the UI culture of the thread that
    /// first reads the attribute.
    /// </summary>
    public SRDefaultValueAttribute(string stringID)
      : base(SR.GetString(stringID))
    {

    }
  }

  /// <summary>
  /// Indicated the Description Value is used for Localization and therefore needs to be searched in SR
  /// </summary>
  [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
  internal class SRDescriptionAttribute : DescriptionAttribute
  {
    private bool Localized;
    public SRDescriptionAttribute(string stringID)
      : base(stringID)
    {
      Localized = false;
    }

    public override string Description
    {
      get
      {
        // The flag makes the lookup run once per attribute instance; after that DescriptionValue
        // holds the localized text, not the key.
        if (!Localized)
        {
          Localized = true;
          DescriptionValue = SR.GetString(DescriptionValue);
        }

        return base.Description;
      }
    }
  }

  /// <summary>
  /// Indicated the Display Name is used for Localization and therefore needs to be searched in SR
  /// </summary>
  [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
  internal class SRDisplayNameAttribute : DisplayNameAttribute
  {
    private bool Localized;
    public SRDisplayNameAttribute(string stringID)
      : base(stringID)
    {
      Localized = false;
    }

    public override string DisplayName
    {
      get
      {
        if (!Localized)
        {
          Localized = true;
          DisplayNameValue = SR.GetString(DisplayNameValue);
        }

        return base.DisplayName;
      }
    }
  }

  /// <summary>
  /// Indicated the Description Value is used for Localization and therefore needs to be searched in SR
  /// Used that takes in a propertyName so that it can be displayed as part of the Description so the searching
  /// of Strings.Designer.resx is a little more obvious when looking for the Description
  /// </summary>
  [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
  internal class SRPropertyDescriptionAttribute : DescriptionAttribute
  {
    private bool Localized;
    private string PropertyName;
    public SRPropertyDescriptionAttribute(string stringID, string propertyName)
      : base(stringID)
    {
      Localized = false;
      PropertyName = propertyName;
    }

    public override string Description
    {
      get
      {
        if (!Localized)
        {
          Localized = true;
          // The property name is appended even when the lookup returns null, giving text like "
          // (Property: Name)".
          DescriptionValue = SR.GetString(DescriptionValue) + " (Property: " + PropertyName + ")";
        }

        return base.Description;
      }
    }
  }
}
