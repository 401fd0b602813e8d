/*
 * A license exception whose message template is resource string 33394, filled with the product
 * name and URL.
 */
using System;

internal class InvalidLicenseException : LicenseException {
  public InvalidLicenseException(Type productType) : base(productType, ResourceStringLoader.GetString(33394)) {
  }
}
