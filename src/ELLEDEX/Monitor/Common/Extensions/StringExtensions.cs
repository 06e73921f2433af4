/*
 * String helpers that accept null input for comparison, splitting, fallback values, substring
 * search, printability checks and pluralization. Searches ignore case under the invariant culture
 * unless a StringComparison is passed.
 */
namespace ELLEDEX.Monitor.Common.Extensions
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.Linq;

  public static class StringExtensions
  {
    private static readonly UnicodeCategory[] excludedCharacterTypes
      = new[] { UnicodeCategory.Control, UnicodeCategory.Surrogate, UnicodeCategory.OtherNotAssigned };

    public static bool SafeEquals(this string source, string comparison)
    {
      if (source == null || comparison == null)
      {
        // When either side is null, null and empty count as equal: null vs "" is true, null vs "a"
        // is false.
        return string.IsNullOrEmpty(source) && string.IsNullOrEmpty(comparison);
      }

      return source.Equals(comparison, StringComparison.InvariantCultureIgnoreCase);
    }

    public static List<string> SafeSplitAndTrim(this string str, params char[] separator)
    {
      // Whitespace-only input yields an empty list; otherwise empty pieces stay, so "a,,b" gives
      // a, empty, b.
      if (string.IsNullOrWhiteSpace(str))
      {
        return new List<string>();
      }

      var result = str.Split(separator)
        .Select(s => s.Trim())
        .ToList();

      return result;
    }

    public static string GetValueOrDefault(this string source, string defaultValue = null)
    {
      if (string.IsNullOrWhiteSpace(source))
      {
        return defaultValue;
      }

      return source;
    }

    public static bool ContainsCaseInsensitive(this string source, string substring)
    {
      // A null source makes the lifted comparison null > -1, which is false.
      return source?.IndexOf(substring, StringComparison.InvariantCultureIgnoreCase) > -1;
    }

    public static bool ContainsComparison(this string source, string substring, StringComparison comparison)
    {
      return source?.IndexOf(substring, comparison) > -1;
    }

    public static bool IsPrintable(this string s)
    {
      // Control, surrogate or unassigned characters give false, so any surrogate pair fails; an
      // empty string passes.
      return s.All(c => !excludedCharacterTypes.Contains(char.GetUnicodeCategory(c)));
    }

    public static string PluralizeIfNeed(this string word, int? count, string postfix = "s")
    {
      // Only exactly 1 keeps the word bare; 0, 2 and null all get the postfix.
      if (count == 1)
      {
        return word;
      }

      return word + postfix;
    }
  }
}
