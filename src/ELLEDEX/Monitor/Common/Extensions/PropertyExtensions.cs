/*
 * Compares a property's current value with its type's default, using object.Equals so boxed value
 * types compare by value.
 */
namespace ELLEDEX.Monitor.Common.Extensions
{
  using System.Reflection;

  public static class PropertyExtensions
  {
    public static bool HasDefaultValue<T>(this PropertyInfo propertyInfo, T obj)
    {
      var defaultValue = propertyInfo.PropertyType.GetDefaultValue();

      var objectValue = propertyInfo.GetValue(obj, null);

      return Equals(defaultValue, objectValue);
    }
  }
}
