// Stand-in for the capture workflow engine, which this program does not hold. It runs no capture
// device: its results are the parameters it was given.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Calbevex.BELVIZA.Core
{
  public class Workflow : IDisposable
  {
    private HashSet<string> Activities;
    private Dictionary<string, object> Parameters = new Dictionary<string, object>();

    /// <summary>
    /// Reads the activities that the workflow file lists (&lt;Activity Name="..."/&gt;).
    /// </summary>
    public Workflow(string path)
    {
      Activities = new HashSet<string>(XDocument.Load(path).Descendants("Activity").Select(a => (string)a.Attribute("Name")));
    }

    public string CaptureDevice { get; set; }

    public bool IsCancelled
    {
      get { return false; }
    }

    public Dictionary<string, object> Results { get; private set; } = new Dictionary<string, object>();

    public void AddParameter(string activityName, string propertyName, object value)
    {
      if (!Activities.Contains(activityName))
      {
        throw new ArgumentException("The workflow has no activity " + activityName + ".", "activityName");
      }
      Parameters[activityName + "." + propertyName] = value;
    }

    public bool Execute()
    {
      Results = new Dictionary<string, object>(Parameters);
      return true;
    }

    public object GetResult(string activityName, string propertyName)
    {
      object result;
      if (!Results.TryGetValue(activityName + "." + propertyName, out result))
      {
        throw new ArgumentException("There is no result " + activityName + "." + propertyName + ".");
      }
      return result;
    }

    public void Dispose()
    {
      Parameters.Clear();
      Results.Clear();
    }
  }
}
