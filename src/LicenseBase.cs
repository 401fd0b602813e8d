/*
 * Abstract holder for the fields read from a decrypted license envelope: identifier, revision,
 * issue and expiry dates, the raw payload bytes and the envelope text. Subclasses supply only
 * FormatVersion.
 */
using System;

internal abstract class LicenseBase {
  private Guid licenseId;
  private DateTime expiryDate;
  private DateTime issueDate;
  private int revision;
  private byte[] payload;
  private string envelopeText;
  public abstract int FormatVersion { get; }
  internal int Revision {
    get {
      return revision;
    }
  }
  internal Guid LicenseId {
    get {
      return licenseId;
    }
  }
  public DateTime IssueDate {
    get {
      return issueDate;
    }
  }
  public DateTime ExpiryDate {
    get {
      return expiryDate;
    }
  }
  internal byte[] Payload {
    get {
      return payload;
    }
  }
  /// <summary>
  /// Stores each argument as given without checks, so a null payload or envelope text and default
  /// dates pass through unchanged.
  /// </summary>
  internal LicenseBase(int revision, Guid licenseId, DateTime issueDate, DateTime expiryDate, byte[] payload, string envelopeText) {
    this.revision = revision;
    this.licenseId = licenseId;
    this.issueDate = issueDate;
    this.expiryDate = expiryDate;
    this.payload = payload;
    this.envelopeText = envelopeText;
  }
}
