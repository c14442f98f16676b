/*
 * Exposes a WCF service through which a client loads a named workflow, sets activity parameters on
 * it, runs it and reads its results back as strings. The single service instance keeps the loaded
 * workflow in one field shared by every caller. LoadWorkflow or LoadWorkflowWParams must succeed
 * before AddWorkflowParameter, ExecuteWorkflow or the result getters, which fault otherwise.
 * Failures are logged and rethrown as FaultException, with the method name prefixed, so the client
 * receives the message.
 */
using Calbevex.BELVIZA.API;
using Calbevex.BELVIZA.Core;
using Calbevex.BELVIZA.Licensing;
using Calbevex.BELVIZA.Utilities;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Configuration;
using System.Globalization;

namespace Calbevex.BELVIZA.CaptureManager
{
  /// <summary>
  /// Single instance context mode means WCF creates one instance of this class for all sessions, so
  /// every client reads and replaces the same CurrentWorkflow.
  /// </summary>
  [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
  class CaptureManagerUIService : ICaptureManagerUI
  {
    /// <summary>
    /// Null until a load succeeds; each load disposes and replaces it.
    /// </summary>
    private Workflow CurrentWorkflow;

    public CaptureManagerUIService()
    {
    }

    public void LoadWorkflow(string workflowName, string cultureCode = null)
    {
      // No capture device is passed, so the workflow keeps whatever device it was built with.
      LoadWorkflowWParams(workflowName, cultureCode);
    }

    public void LoadWorkflowWParams(string workflowName, string cultureCode = null, string captureDevice = null)
    {
      try
      {
        LogInfo(string.Format("LoadWorkflow() enter, workflowName = {0}, cultureCode = {1} captureDevice = {2}.",
          workflowName, cultureCode == null ? "null" : cultureCode, captureDevice == null ? "null" : captureDevice));

        // Since we're starting to get messages from outside, we can authenticate Card Studio, so make sure we refresh product keys
        // in case there are Enterprise Studio keys.

        if (!LicenseCache.Enabled || !License.Licensed)
        {
          // Runs only when the license cache is disabled or no license is held; a failed feature
          // check throws and reaches the client as a fault.
          if (!License.CheckFeatureId("CMSERVER", true))
            throw new Exception(Strings.ServiceNotLicensed);

          MainWindow.RefreshProductKeys = true;    
        }
            
        // The old workflow is released before the name is validated and the new one is looked up,
        // so any failure later in this method leaves no workflow loaded.
        if (CurrentWorkflow != null)
        {
          CurrentWorkflow.Dispose();
          CurrentWorkflow = null;
        }

        if (string.IsNullOrEmpty(workflowName))
        {
          throw new ArgumentException(string.Format(Strings.ValueCannotBeEmpty, "workflowName"));
        }

        // FR 40391: Change the culture, if client provided.   Default comes from the server, if none provided
        CultureInfo culture = CultureInfo.InstalledUICulture;      // server default
        // Culture priority: the client's code, then the "Culture" app setting, then the installed
        // UI culture. For example, a null cultureCode and a setting of fr-FR give fr-FR. An
        // unknown code makes the CultureInfo constructor throw, which becomes a fault.
        if (!String.IsNullOrEmpty(cultureCode))
        {
          culture = new CultureInfo(cultureCode);
        }
        else
        {
          // Get the override from server config file and use it as default
          cultureCode = ConfigurationManager.AppSettings["Culture"];
          if (!string.IsNullOrEmpty(cultureCode))
          {
            culture = new CultureInfo(cultureCode);
          }
        }
        // Only the calling thread's UI culture changes, so culture-sensitive lookups made later on
        // this thread use it.
        Thread.CurrentThread.CurrentUICulture = culture;

        CurrentWorkflow = Server.Instance.GetWorkflow(workflowName);
        // A null return is treated as an unknown workflow name.
        if (CurrentWorkflow == null)
        {
          throw new Exception(string.Format(Strings.WorkflowDoesNotExist, workflowName));
        }
         
        
        // The device is overridden only when the caller supplies one.
        if (!string.IsNullOrEmpty(captureDevice))
        {
          CurrentWorkflow.CaptureDevice = captureDevice;
        }

      }
      catch (Exception ex)
      {
        LogError("LoadWorkflow(): " + ex.Message);
        // Only the message text reaches the client; the original exception type is replaced by
        // FaultException.
        throw new FaultException("LoadWorkflow(): " + ex.Message);
      }
      finally
      {
        // Runs on success and on failure, so every enter log has a matching exit.
        LogInfo("LoadWorkflow() exit.");
      }
    }

    public void AddWorkflowParameter(string activityName, string propertyName, string value)
    {
      if (CurrentWorkflow == null)
      {
        string message = Strings.WorkflowIsNotLoaded;
        LogError("AddWorkflowParameter(): " + message);
        throw new FaultException("AddWorkflowParameter(): " + message);
      }
      // Valid only after a successful load, as checked above.
      CurrentWorkflow.AddParameter(activityName, propertyName, value);
    }

    public bool ExecuteWorkflow()
    {
      if (CurrentWorkflow == null)
      {
        string message = Strings.WorkflowIsNotLoaded;
        LogError("ExecuteWorkflow(): " + message);
        throw new FaultException("ExecuteWorkflow(): " + message);
      }

      bool bResult = false;
      try
      {
        bResult = CurrentWorkflow.Execute();
      }
      catch (Exception ex)
      {
        LogError("ExecuteWorkflow(): " + ex.Message);
        throw new FaultException("ExecuteWorkflow(): " + ex.Message);
      }
      return bResult;
    }

    public string GetWorkflowResult(string activityName, string propertyName)
    {
      if (CurrentWorkflow == null)
      {
        string message = Strings.WorkflowIsNotLoaded;
        LogError("GetWorkflowResult(): " + message);
        throw new FaultException("GetWorkflowResult(): " + message);
      }

      try
      {
        // A cancelled workflow reports an empty string without reading the result.
        if (CurrentWorkflow.IsCancelled)
        {
          return string.Empty;
        }

        object result = CurrentWorkflow.GetResult(activityName, propertyName);
        // Binary results are sent as Base64, for example bytes {1, 2, 3} become "AQID".
        if (result is byte[])
        {
          result = Convert.ToBase64String((byte[])result);
        }
        // A result with no value is read as empty, as a cancelled workflow's is.
        return result == null ? string.Empty : result.ToString();
      }
      catch (Exception ex)
      {
        LogError("GetWorkflowResult(): " + ex.Message);
        throw new FaultException("GetWorkflowResult(): " + ex.Message);
      }
    }

    public Dictionary<string, string> GetWorkflowResults()
    {
      if (CurrentWorkflow == null)
      {
        string message = Strings.WorkflowIsNotLoaded;
        LogError("GetWorkflowResults(): " + message);
        throw new FaultException("GetWorkflowResults(): " + message);
      }

      if (CurrentWorkflow.IsCancelled)
      {
        return new Dictionary<string, string>();
      }

      Dictionary<string, string> resultDictionary = new Dictionary<string, string>();
      try
      {
        foreach (var resultsPair in CurrentWorkflow.Results)
        {
          // Entries with null values are left out, so such keys are absent from the dictionary
          // rather than empty, unlike GetWorkflowResult.
          if (resultsPair.Value != null)
          {
            if (resultsPair.Value is byte[])
              resultDictionary.Add(resultsPair.Key, Convert.ToBase64String((byte[])resultsPair.Value));
            else
              resultDictionary.Add(resultsPair.Key, resultsPair.Value.ToString());
          }
        }
      }
      catch (Exception ex)
      {
        LogError("GetWorkflowResults(): " + ex.Message);
        throw new FaultException("GetWorkflowResults(): " + ex.Message);
      }
      return resultDictionary;
    }

    private void LogInfo(string message)
    {
      // Nothing is written unless Globals.Debug is set; each line starts with the full type name,
      // then a space.
      if (!Globals.Debug)
        return;
      StringBuilder sb = new StringBuilder();
      sb.Append(GetType());
      sb.Append(' ');
      sb.Append(message);
      Log.WriteInformation(sb.ToString());
    }

    private void LogError(string message)
    {
      if (!Globals.Debug)
        return;
      StringBuilder sb = new StringBuilder();
      sb.Append(GetType());
      sb.Append(' ');
      sb.Append(message);
      Log.WriteError(sb.ToString());
    }
  }
}
