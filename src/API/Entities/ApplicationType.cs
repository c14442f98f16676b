namespace Calbevex.BELVIZA.API.Entities
{
  /// <summary>
  /// The kind of application; its name is also the name of its licence message pipe.
  /// </summary>
  public enum ApplicationType
  {
    UIService
  }
}
