// Stand-in for the vendor's component attribute: marks a class that the host creates on first demand.
using System;
using JetBrains.Application.Parts;

namespace JetBrains.Application
{
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ShellComponentAttribute : Attribute
  {
    public ShellComponentAttribute()
    {
    }

    public ShellComponentAttribute(Instantiation instantiation)
    {
    }
  }
}

namespace JetBrains.Application.Parts
{
  public enum Instantiation
  {
    DemandAnyThreadSafe
  }
}
