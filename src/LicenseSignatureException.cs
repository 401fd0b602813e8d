/*
 * A license exception whose message template is resource string 34635, filled with the product
 * name and URL.
 */
using System;

internal class LicenseSignatureException : LicenseException {
  public LicenseSignatureException(Type productType) : base(productType, ResourceStringLoader.GetString(34635)) {
  }
}
