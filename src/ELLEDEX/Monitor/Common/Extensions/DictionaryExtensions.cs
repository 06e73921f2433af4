/*
 * Null-tolerant dictionary lookups: each method calls TryGetValue and, when the key is absent,
 * returns the type's default or null instead of throwing.
 */
namespace ELLEDEX.Monitor.Common.Extensions
{
  using System.Collections.Generic;

  public static class DictionaryExtensions
  {
    public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
    {
      TValue value;
      return dictionary.TryGetValue(key, out value) ? value : default(TValue);
    }

    /// <summary>
    /// Returning null rather than default lets callers tell a missing key apart from a stored 0 or
    /// false.
    /// </summary>
    public static TValue? GetValueOrNull<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
      where TValue : struct
    {
      TValue value;
      return dictionary.TryGetValue(key, out value) ? value : (TValue?)null;
    }

    /// <summary>
    /// Same lookup as GetValueOrDefault, but bound to the concrete Dictionary type.
    /// </summary>
    public static TValue GetValueSafe<TKey, TValue>(this Dictionary<TKey, TValue> dict, TKey key)
    {
      TValue value;
      return dict.TryGetValue(key, out value) ? value : default(TValue);
    }
  }
}
