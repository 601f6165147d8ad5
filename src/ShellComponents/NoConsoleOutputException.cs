/*
 * Declares an internal exception type with no members beyond those inherited from Exception.
 */
using System;

namespace JetBrains.dotTrace.Reporter.ShellComponents
{
  internal class NoConsoleOutputException : Exception
  {}
}
