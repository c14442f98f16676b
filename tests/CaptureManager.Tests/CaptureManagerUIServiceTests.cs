/*
 * Tests CaptureManagerUIService without a host: each workflow call before loading faults with its
 * own operation name, and a null parameter reads back as empty.
 */
using System.Reflection;
using System.ServiceModel;
using Calbevex.BELVIZA.CaptureManager;
using Calbevex.BELVIZA.Core;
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

    /// <summary>
    /// The workflow is set as LoadWorkflow sets it; LoadWorkflow itself names MainWindow, which
    /// Mono cannot compile.
    /// </summary>
    [Fact]
    public void AResultWithNoValueIsReadAsEmpty()
    {
      var service = new CaptureManagerUIService();
      // Server.GetWorkflow needs Workflows/Capture.xml beside the tests, listing an activity named
      // Photo; otherwise it yields null, or AddWorkflowParameter throws.
      typeof(CaptureManagerUIService).GetField("CurrentWorkflow", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, Server.Instance.GetWorkflow("Capture"));
      service.AddWorkflowParameter("Photo", "Caption", null);
      // Execute copies the parameters into the results, so the null set above becomes the result
      // read next.
      service.ExecuteWorkflow();

      Assert.Equal(string.Empty, service.GetWorkflowResult("Photo", "Caption"));
    }
  }
}
