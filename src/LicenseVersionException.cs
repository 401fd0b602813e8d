/*
 * A license exception whose message template is resource string 34424, filled with the product
 * name and URL.
 */
using System;

internal class LicenseVersionException : LicenseException {
  public LicenseVersionException(Type productType) : base(productType, ResourceStringLoader.GetString(34424)) {
  }
}
