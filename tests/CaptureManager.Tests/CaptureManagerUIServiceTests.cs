using System.ServiceModel;
using Calbevex.BELVIZA.CaptureManager;
using Xunit;

namespace CaptureManager.Tests
{
  public class CaptureManagerUIServiceTests
  {
    [Fact]
    public void WorkflowCallsAreRefusedBeforeAWorkflowIsLoaded()
    {
      var service = new CaptureManagerUIService();

      Assert.Equal("AddWorkflowParameter(): Workflow is not loaded.", Assert.Throws<FaultException>(() => service.AddWorkflowParameter("Photo", "Width", "640")).Message);
      Assert.Equal("ExecuteWorkflow(): Workflow is not loaded.", Assert.Throws<FaultException>(() => service.ExecuteWorkflow()).Message);
      Assert.Equal("GetWorkflowResult(): Workflow is not loaded.", Assert.Throws<FaultException>(() => service.GetWorkflowResult("Photo", "Width")).Message);
      Assert.Equal("GetWorkflowResults(): Workflow is not loaded.", Assert.Throws<FaultException>(() => service.GetWorkflowResults()).Message);
    }
  }
}
