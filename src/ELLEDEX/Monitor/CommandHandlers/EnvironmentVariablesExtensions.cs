/*
 * Extends strings with environment-variable expansion that returns null for null input instead of
 * throwing.
 */
namespace ELLEDEX.Monitor.CommandHandlers
{
  public static class EnvironmentVariablesExtensions
  {
    public static string ExpandEnvironmentVariables(this string input)
    {
      return (input == null)
        ? null
        : System.Environment.ExpandEnvironmentVariables(input);
    }
  }
}
