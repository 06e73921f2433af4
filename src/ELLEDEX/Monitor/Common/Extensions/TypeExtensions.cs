/*
 * Gives what default(T) yields for a runtime Type: a zeroed value-type instance, or null.
 */
namespace ELLEDEX.Monitor.Common.Extensions
{
  using System;

  public static class TypeExtensions
  {
    public static object GetDefaultValue(this Type type)
    {
      return type.IsValueType ? Activator.CreateInstance(type) : null;
    }
  }
}
