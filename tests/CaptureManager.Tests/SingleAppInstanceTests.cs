/*
 * Checks that IsAlreadyRunning returns false at its first call and true at its second.
 */
using Calbevex.BELVIZA.CaptureManager;
using Xunit;

namespace CaptureManager.Tests
{
  public class SingleAppInstanceTests
  {
    [Fact]
    public void OnlyTheFirstCopyOfTheProgramRuns()
    {
      Assert.False(SingleAppInstance.IsAlreadyRunning());
      Assert.True(SingleAppInstance.IsAlreadyRunning());
    }
  }
}
