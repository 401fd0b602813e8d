/*
 * A license exception whose message template is resource string 34198, filled with the product
 * name and URL.
 */
using System;

internal class LicenseDecodeException : LicenseException {
  public LicenseDecodeException(Type productType) : base(productType, ResourceStringLoader.GetString(34198)) {
  }
}
