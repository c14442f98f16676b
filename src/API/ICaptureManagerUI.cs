using System.Collections.Generic;
using System.ServiceModel;

namespace Calbevex.BELVIZA.API
{
  /// <summary>
  /// The service through which capture clients load a capture workflow, pass it parameters, run it
  /// and read its results.
  /// </summary>
  [ServiceContract]
  public interface ICaptureManagerUI
  {
    [OperationContract]
    void LoadWorkflow(string workflowName, string cultureCode = null);

    [OperationContract]
    void LoadWorkflowWParams(string workflowName, string cultureCode = null, string captureDevice = null);

    [OperationContract]
    void AddWorkflowParameter(string activityName, string propertyName, string value);

    [OperationContract]
    bool ExecuteWorkflow();

    [OperationContract]
    string GetWorkflowResult(string activityName, string propertyName);

    [OperationContract]
    Dictionary<string, string> GetWorkflowResults();
  }
}
