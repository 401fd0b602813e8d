/// <summary>
/// Licence kind whose format version is fixed by a value-table entry.
/// </summary>
internal sealed class StandardLicense : LicenseBase {
  public override int FormatVersion {
    get {
      return ValueTables.GetIntAt(3);
    }
  }
}
