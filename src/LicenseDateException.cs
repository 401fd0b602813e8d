/*
 * A license exception whose message template is resource string 39278, filled with the product
 * name and URL.
 */
using System;

internal class LicenseDateException : LicenseException {
  public LicenseDateException(Type productType) : base(productType, ResourceStringLoader.GetString(39278)) {
  }
}
