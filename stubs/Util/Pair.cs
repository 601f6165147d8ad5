// Stand-in for the vendor's pair type: only the members that the Reporter calls.
namespace JetBrains.Util
{
  public struct Pair<TFirst, TSecond>
  {
    public readonly TFirst First;
    public readonly TSecond Second;

    public Pair(TFirst first, TSecond second)
    {
      First = first;
      Second = second;
    }
  }

  public static class Pair
  {
    public static Pair<TFirst, TSecond> Of<TFirst, TSecond>(TFirst first, TSecond second)
    {
      return new Pair<TFirst, TSecond>(first, second);
    }
  }
}
