using System;

/// <summary>
/// Licence kind whose format version is fixed by a value-table entry.
/// </summary>
internal sealed class StandardLicense : LicenseBase {
  /// <summary>
  /// Only the revision is known; every other field keeps its empty default.
  /// </summary>
  internal StandardLicense(int revision) : base(revision, Guid.Empty, default(DateTime), default(DateTime), null, null) {
  }
  public override int FormatVersion {
    get {
      return ValueTables.GetIntAt(3);
    }
  }
}
