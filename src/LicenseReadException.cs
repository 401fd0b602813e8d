/*
 * Wraps a failure that occurred while reading a license, keeping it as the inner exception.
 */
using System;

internal class LicenseReadException : LicenseException {
  public LicenseReadException(Type productType, Exception innerException) : base(productType, ResourceStringLoader.GetString(34023), innerException) {
  }
}
