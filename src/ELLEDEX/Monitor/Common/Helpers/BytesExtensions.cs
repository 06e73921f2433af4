/*
 * Formats bytes as two-digit hex pairs joined by the separator; {0x0A, 0xFF} with ":" gives
 * "0a:ff".
 */
namespace ELLEDEX.Monitor.Common.Helpers
{
  using System.Linq;

  public static class BytesExtensions
  {
    public static string ConvertToMacAddress(this byte[] bytes, string separator = "", bool uppercase = false)
    {
      return bytes
        .Select(b => b.ToString(uppercase ? "X2" : "x2"))
        .Aggregate((s1, s2) => s1 + separator + s2);
    }
  }
}
