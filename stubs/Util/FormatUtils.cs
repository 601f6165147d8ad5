// Stand-in for the vendor's number formatting helper: only the member that the Reporter calls.
using System;

namespace JetBrains.Common.Util
{
  public static class FormatUtils
  {
    public static string PrintNumber(double value, int digits, IFormatProvider provider)
    {
      return value.ToString("N" + digits, provider);
    }
  }
}
