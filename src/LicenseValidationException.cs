/*
 * A license exception whose message template is resource string 39582, filled with the product
 * name and URL.
 */
using System;

internal class LicenseValidationException : LicenseException {
  public LicenseValidationException(Type productType) : base(productType, ResourceStringLoader.GetString(39582)) {
  }
}
