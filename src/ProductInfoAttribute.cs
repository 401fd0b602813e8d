/*
 * Per-class attribute holding the product name and URL that LicenseException puts into every
 * license error message. It is not inherited, so each product type needs its own.
 */
using System;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
internal class ProductInfoAttribute : Attribute {
  private string productName;
  private string productUrl;
  public ProductInfoAttribute() {
  }
  public string ProductName {
    get {
      return productName;
    }
    set {
      productName = value;
    }
  }
  public string ProductUrl {
    get {
      return productUrl;
    }
    set {
      productUrl = value;
    }
  }
}
