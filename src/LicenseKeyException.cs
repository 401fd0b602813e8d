/*
 * A license exception whose message template is resource string 39787, filled with the product
 * name and URL.
 */
using System;

internal class LicenseKeyException : LicenseException {
  public LicenseKeyException(Type productType) : base(productType, ResourceStringLoader.GetString(39787)) {
  }
}
