// Stand-in for the vendor's lifetime type: only the members that the Reporter and the other stand-ins call.
using System;
using System.Collections.Generic;

namespace JetBrains.Lifetimes
{
  /// <summary>
  /// Runs the actions registered on it, last first, when it ends.
  /// </summary>
  public sealed class Lifetime
  {
    private readonly Stack<Action> myTerminationActions = new Stack<Action>();

    private Lifetime()
    {
    }

    public void OnTermination(Action action)
    {
      myTerminationActions.Push(action);
    }

    /// <summary>
    /// Gives the action a lifetime that ends when the action returns or throws.
    /// </summary>
    public static void Using(Action<Lifetime> action)
    {
      var lifetime = new Lifetime();
      try
      {
        action(lifetime);
      }
      finally
      {
        while (lifetime.myTerminationActions.Count > 0)
          lifetime.myTerminationActions.Pop()();
      }
    }
  }
}
