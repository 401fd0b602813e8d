/*
 * Base class for the licensing exceptions. It builds each message by formatting a template with
 * the product name as {0} and the product URL as {1}, both taken from the product type's
 * ProductInfoAttribute.
 */
using System;

internal abstract class LicenseException : Exception {
  private static string FormatMessage(Type productType, string format) {
    object[] attributes = productType.GetCustomAttributes(typeof(ProductInfoAttribute), ValueTables.GetIntAt(0) != 0);
    if (attributes.Length > ValueTables.GetIntAt(0)) {
      ProductInfoAttribute info = (ProductInfoAttribute)attributes[ValueTables.GetIntAt(0)];
      return string.Format(format, (object)info.ProductName, (object)info.ProductUrl);
    }
    // A product type without ProductInfoAttribute makes the constructor throw an ArgumentException
    // naming that type instead of producing the license exception.
    throw new ArgumentException(string.Format(ResourceStringLoader.GetString(33557), (object)productType.FullName));
  }
  public LicenseException(Type productType, string format)
       : base(FormatMessage(productType, format)) {
  }
  public LicenseException(Type productType, string format, Exception innerException)
       : base(FormatMessage(productType, format), innerException) {
  }
}
