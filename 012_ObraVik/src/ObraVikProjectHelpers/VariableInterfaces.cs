namespace ObraVikProjectHelpers
{
  /// <summary>
  /// Receives the build variables ($(Name)) that the project settings define.
  /// </summary>
  public interface IVariableAdder
  {
    void AddBuildVariable(string name, string value);
  }
}
