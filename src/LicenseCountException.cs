/*
 * A license exception whose message template is resource string 39054, filled with the product
 * name and URL.
 */
using System;

internal class LicenseCountException : LicenseException {
  public LicenseCountException(Type productType) : base(productType, ResourceStringLoader.GetString(39054)) {
  }
}
