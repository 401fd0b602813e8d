/*
 * A license exception whose message template is resource string 33499, filled with the product
 * name and URL.
 */
using System;

internal class LicenseNotFoundException : LicenseException {
  public LicenseNotFoundException(Type productType) : base(productType, ResourceStringLoader.GetString(33499)) {
  }
}
