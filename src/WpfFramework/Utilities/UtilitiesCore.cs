/*
 * Returns a new random GUID in its default hyphenated 36-character text form.
 */
using System;

namespace WpfFramework.Utilities {
  internal static class UtilitiesCore {
    public static String CreateGUID() {
      return Guid.NewGuid().ToString();
    }
  }
}
