/*
 * Turns a one-based page number and page size into Skip/Take offsets; a null size takes
 * everything.
 */
namespace ELLEDEX.Monitor.Common.Extensions
{
  using ELLEDEX.Monitor.Common.Types;
  using System;

  public static class PaginationHelper
  {
    public static OffsetModel ConvertToSkip(int? pageNumber, int? pageSize)
    {
      var take = pageSize ?? int.MaxValue;

      // Page 3 of size 20 gives skip 40; page 0, or a null page, gives skip 0.
      var skip = Math.Max(take * ((pageNumber ?? 1) - 1), 0);

      return new OffsetModel() { Take = take, Skip = skip };
    }
  }
}
