/*
 * Reads the assembly version once, keeping major.minor.build, and throws if it is absent.
 */
using System.Reflection;

namespace AllaZo;

public static class BuildVersion
{
 static Version Read()
 {
  var raw=typeof(BuildVersion).Assembly.GetName().Version??throw new InvalidOperationException("Не определена версия программы.");
  return new(raw.Major,raw.Minor,raw.Build);
 }
 public static readonly Version Current=Read();
 public static string Text=>Current.ToString();
}
