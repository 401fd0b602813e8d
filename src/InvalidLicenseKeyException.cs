/*
 * A license exception for a rejected key; LicenseLoader.Load throws it when a non-null key has the
 * wrong length. Both constructors use the same resource template, and the second keeps the causing
 * exception as inner.
 */
using System;

internal class InvalidLicenseKeyException : LicenseException {
  private const string InvalidKeyMessage = "The license key for {0} is invalid; please set it to a correct value (see the user guide of the product for additional details) to keep using this component.\n\nVisit this website for more information: {1}";
  public InvalidLicenseKeyException(Type productType) : base(productType, ResourceStringLoader.GetString(39476)) {
  }
  public InvalidLicenseKeyException(Type productType, Exception innerException) : base(productType, ResourceStringLoader.GetString(39476), innerException) {
  }
}
