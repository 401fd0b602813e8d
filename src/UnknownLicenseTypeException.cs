/*
 * Thrown by LicenseLoader for an unrecognized license type or edition name; its message template
 * is resource string 33843.
 */
using System;

internal class UnknownLicenseTypeException : LicenseException {
  public UnknownLicenseTypeException(Type productType) : base(productType, ResourceStringLoader.GetString(33843)) {
  }
}
