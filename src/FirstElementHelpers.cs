using System;
using System.Collections.Generic;

/// <summary>
/// Helper methods for arrays and lists.
/// </summary>
static class FirstElementHelpers
{
    /// <summary>
    /// Returns the 1st element or the default.
    /// </summary>
    /// <returns>null or the first element</returns>
    public static T FirstElement<T>(T[] array)
    {
        // Null throws rather than returning the default.
        if (array == null)
        {
            throw new ArgumentNullException();
        }
        //if array is empty, default(T) is null for
        //reference types, null for Nullable<T> or zero for value types.
        return array.Length > 0 ? array[0]
                                : default(T);
    }

    /// <summary>
    /// Returns the 1st element or the default.
    /// </summary>
    /// <returns>null or the first element</returns>
    public static T FirstListElement<T>(List<T> list)
    {
        if (list == null)
        {
            throw new ArgumentNullException();
        }
        //if list is empty, default(T) is null for
        //reference types, null for Nullable<T> or zero for value types.
        return list.Count > 0 ? list[0]
                              : default(T);
    }

    /// <summary>
    /// Returns true if the list has elements, else false.
    /// </summary>
    /// <returns>True if there are elements, else false.</returns>
    public static bool HasItems<T>(List<T> list)
    {
        // Null throws here instead of returning false.
        if (list == null)
        {
            throw new ArgumentNullException();
        }
        return !(list.Count == 0);
    }
}
