/*
 * Maps a license type code 0, 1 or 2 to its name from the resource strings; any other code throws
 * NotSupportedException. The names for codes 0 and 1 are the ones LicenseLoader matches.
 */
using System;

internal static class LicenseTypeNames {
  public static string GetTypeName(int licenseType) {
    int type = licenseType;
    switch (type) {
    case 0:
      return ResourceStringLoader.GetString(33354);
    case 1:
      return ResourceStringLoader.GetString(33356);
    case 2:
      return ResourceStringLoader.GetString(33348);
    default:
      throw new NotSupportedException();
    }
  }
}
