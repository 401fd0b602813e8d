/*
 * Returns the assembly that defines a type; the license loader reads its embedded key resource
 * from it.
 */
using System;
using System.Reflection;

internal static class AssemblyLookup {
  internal static Assembly GetAssembly(Type type) {
    return type.Assembly;
  }
}
