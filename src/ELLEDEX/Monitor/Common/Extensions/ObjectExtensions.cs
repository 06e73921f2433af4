/*
 * Reports whether every public instance property still holds its type's default, via
 * HasDefaultValue; names in exceptions are skipped, and a null set skips none.
 */
namespace ELLEDEX.Monitor.Common.Extensions
{
  using System.Collections.Generic;
  using System.Linq;
  using System.Reflection;

  public static class ObjectExtensions
  {
    public static bool AllDefaultValues(this object obj, HashSet<string> exceptions = null)
    {
      return obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).All(s =>
      {
        // An object with no public properties passes, since All over an empty set is true.
        return (exceptions?.Contains(s.Name) ?? false) || s.HasDefaultValue(obj);
      });
    }
  }
}
