/*
 * A license exception whose message template is resource string 38958, filled with the product
 * name and URL.
 */
using System;

internal class LicenseNameException : LicenseException {
  public LicenseNameException(Type productType) : base(productType, ResourceStringLoader.GetString(38958)) {
  }
}
