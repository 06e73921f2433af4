/*
 * Builds a HashSet from any sequence, collapsing duplicates with the default equality comparer.
 */
namespace ELLEDEX.Monitor.Common.Extensions.Legacy
{
  using System.Collections.Generic;

  public static class EnumerableExtensions
  {
    public static HashSet<TItem> ToHashSet<TItem>(this IEnumerable<TItem> items)
    {
      return new HashSet<TItem>(items);
    }
  }
}
