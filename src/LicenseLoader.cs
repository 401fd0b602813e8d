/*
 * Turns an encrypted license envelope into a license object. Load stores the envelope,
 * LoadEnvelope wraps it in a stream, and ReadLicense decrypts it with a key and IV from an
 * embedded resource, parses the result as XML and reads the identifier, revision, dates and type
 * name from fixed element paths. One recognized type yields a TrialLicense. The other also reads
 * an access element and an edition and yields a SignedLicense with the matching license source.
 * Unrecognized names raise exceptions, and the owner type given to the constructor supplies the
 * product details in every license exception.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.XPath;

internal sealed class LicenseLoader {
  private const string EnvelopeKeyResourceName = "Velravex.Shared.Licensing.Resources.Keys.LicenseEnvelopeKey.bin";
  /// <summary>
  /// Set by Load before ReadLicense runs; ReadLicense reads it again to build the base64 envelope
  /// text.
  /// </summary>
  private byte[] envelopeBytes;
  private byte[] keyBytes;
  /// <summary>
  /// Passed to every license exception this loader throws, so its ProductInfoAttribute supplies the
  /// message text.
  /// </summary>
  private Type ownerType;
  internal LicenseLoader(Type ownerType) {
    this.ownerType = ownerType;
  }
  /// <summary>
  /// A null envelope throws ArgumentNullException. A null key is accepted, but a non-null key must
  /// have exactly the length from the value table, or InvalidLicenseKeyException is thrown before
  /// any decryption.
  /// </summary>
  internal LicenseBase Load(byte[] envelope, byte[] key) {
    if (envelope == null)
      throw new ArgumentNullException(ResourceStringLoader.GetString(40289));
    envelopeBytes = envelope;
    if (key != null && key.Length != ValueTables.GetIntAt(20))
      throw new InvalidLicenseKeyException(ownerType);
    keyBytes = key;
    return this.LoadEnvelope();
  }
  private LicenseBase LoadEnvelope() {
    LicenseBase license = null;
    // Decrypt consumes the whole stream into a byte array, so the stream is only needed for the
    // duration of that call.
    using (MemoryStream stream = new MemoryStream(envelopeBytes)) {
      license = ReadLicense((Stream)stream);
    }
    return license;
  }
  /// <summary>
  /// Applies one SelectSingleNode per path entry, each starting from the previous result, and
  /// replaces a null entry with a fixed expression from the resource strings. An empty path returns
  /// the navigator unchanged. Callers fill one entry of each array, so any other entry stays null
  /// and takes the fixed expression.
  /// </summary>
  private static XPathNavigator SelectPath(XPathNavigator navigator, params string[] path) {
    XPathNavigator current = navigator;
    string[] steps = path;
    for (int index = ValueTables.GetIntAt(0); index < steps.Length; index += ValueTables.GetIntAt(5)) {
      string step = steps[index];
      if (step == null)
        current = current.SelectSingleNode(ResourceStringLoader.GetString(40200));
      else
        current = current.SelectSingleNode(step);
    }
    return current;
  }
  private LicenseBase ReadLicense(Stream input) {
    // Key and IV come in order from the same resource stream: the first block of bytes is the key
    // and the next is the IV, each of the same table length.
    byte[] key = new byte[ValueTables.GetIntAt(21)];
    byte[] iv = new byte[ValueTables.GetIntAt(21)];
    Type type = GetType();
    Assembly assembly = AssemblyLookup.GetAssembly(type);
    Stream keyStream = assembly.GetManifestResourceStream(ResourceStringLoader.GetString(40206));
    try {
      keyStream.Read(key, ValueTables.GetIntAt(0), ValueTables.GetIntAt(21));
      keyStream.Read(iv, ValueTables.GetIntAt(0), ValueTables.GetIntAt(21));
    } finally {
      if (keyStream != null)
        keyStream.Dispose();
    }
    // The plaintext must be XML; everything after this point reads fields from it.
    byte[] plain = SymmetricDecryptor.Decrypt(key, iv, input);
    using (MemoryStream plainStream = new MemoryStream(plain, ValueTables.GetIntAt(0) != 0))
    using (XmlReader reader = XmlReader.Create((Stream)plainStream)) {
      // The whole document is loaded so the navigator can be queried repeatedly for the fields
      // below.
      XPathNavigator document = new XPathDocument(reader).CreateNavigator();

      string[] path = new string[ValueTables.GetIntAt(5)];
      path[ValueTables.GetIntAt(0)] = ResourceStringLoader.GetString(40088);
      // The envelope node is selected from the document. The product information and data nodes
      // are then found relative to it.
      XPathNavigator envelope = SelectPath(document, path);

      path = new string[ValueTables.GetIntAt(5)];
      path[ValueTables.GetIntAt(0)] = ResourceStringLoader.GetString(40191);
      XPathNavigator productInfo = SelectPath(envelope, path);

      path = new string[ValueTables.GetIntAt(5)];
      path[ValueTables.GetIntAt(0)] = ResourceStringLoader.GetString(40076);
      XPathNavigator dataNode = SelectPath(envelope, path);

      path = new string[ValueTables.GetIntAt(5)];
      path[ValueTables.GetIntAt(0)] = ResourceStringLoader.GetString(40173);
      // A malformed identifier or revision throws a FormatException from the Guid constructor or
      // int.Parse; nothing here wraps it in a license exception.
      Guid licenseId = new Guid(SelectPath(productInfo, path).Value);

      path = new string[ValueTables.GetIntAt(5)];
      path[ValueTables.GetIntAt(0)] = ResourceStringLoader.GetString(40176);
      int revision = int.Parse(SelectPath(productInfo, path).Value);

      path = new string[ValueTables.GetIntAt(5)];
      path[ValueTables.GetIntAt(0)] = ResourceStringLoader.GetString(40136);
      // Dates are parsed with the invariant culture and table style flags, so machine culture does
      // not matter. SpecifyKind then relabels the result without converting the clock time.
      DateTime issueDate = DateTime.SpecifyKind(DateTime.Parse(SelectPath(productInfo, path).Value, (IFormatProvider)CultureInfo.InvariantCulture, (DateTimeStyles)ValueTables.GetIntAt(19)), (DateTimeKind)ValueTables.GetIntAt(5));

      path = new string[ValueTables.GetIntAt(5)];
      path[ValueTables.GetIntAt(0)] = ResourceStringLoader.GetString(40129);
      DateTime expiryDate = DateTime.SpecifyKind(DateTime.Parse(SelectPath(productInfo, path).Value, (IFormatProvider)CultureInfo.InvariantCulture, (DateTimeStyles)ValueTables.GetIntAt(19)), (DateTimeKind)ValueTables.GetIntAt(5));

      path = new string[ValueTables.GetIntAt(5)];
      path[ValueTables.GetIntAt(0)] = ResourceStringLoader.GetString(40080);
      // The type name is lowercased before comparison, so its case in the XML is ignored; the
      // strings it is compared with can only match if they are lowercase.
      string typeName = SelectPath(productInfo, path).Value.ToLowerInvariant();

      int licenseType;
      // These are the same two resource strings that LicenseTypeNames.GetTypeName returns for
      // codes 1 and 0.
      if (typeName == ResourceStringLoader.GetString(33356))
        licenseType = ValueTables.GetIntAt(5);
      else if (typeName == ResourceStringLoader.GetString(33354))
        licenseType = ValueTables.GetIntAt(0);
      else
        throw new UnknownLicenseTypeException(ownerType);

      // envelopeText keeps the encrypted envelope as base64, not the decrypted XML. The payload is
      // the data node's text decoded from base64, and invalid base64 throws a FormatException.
      string envelopeText = Convert.ToBase64String(envelopeBytes);
      byte[] payload = Convert.FromBase64String(dataNode.Value);

      // A type code other than 0 or 1 throws UnknownLicenseTypeException.
      switch (licenseType) {
      case 0:
        return new TrialLicense(revision, licenseId, issueDate, expiryDate, payload, envelopeText);
      case 1:
        string[] accessPath = new string[ValueTables.GetIntAt(3)];
        accessPath[ValueTables.GetIntAt(0)] = ResourceStringLoader.GetString(40122);
        XPathNavigator accessNode = SelectPath(productInfo, accessPath);
        // The access element's name, not its text, selects which license source wraps its child
        // value.
        string accessName = accessNode.Name;
        LicenseSourceBase source;
        if (accessName == null)
          throw new NotSupportedException();
        // Each branch reads one child value into its source type; the machine key and license key
        // branches read the same child path. A name that no branch matches throws
        // NotSupportedException.
        if (accessName == ResourceStringLoader.GetString(40107)) {
          path = new string[ValueTables.GetIntAt(5)];
          path[ValueTables.GetIntAt(0)] = ResourceStringLoader.GetString(40048);
          source = new EditionSource(SelectPath(accessNode, path).Value);
        } else if (accessName == ResourceStringLoader.GetString(40101)) {
          path = new string[ValueTables.GetIntAt(5)];
          path[ValueTables.GetIntAt(0)] = ResourceStringLoader.GetString(40041);
          source = new MachineNameSource(SelectPath(accessNode, path).Value);
        } else if (accessName == ResourceStringLoader.GetString(40023)) {
          path = new string[ValueTables.GetIntAt(5)];
          path[ValueTables.GetIntAt(0)] = ResourceStringLoader.GetString(40034);
          source = new MachineKeySource(SelectPath(accessNode, path).Value);
        } else if (accessName == ResourceStringLoader.GetString(40001)) {
          path = new string[ValueTables.GetIntAt(5)];
          path[ValueTables.GetIntAt(0)] = ResourceStringLoader.GetString(40034);
          source = new LicenseKeySource(SelectPath(accessNode, path).Value);
        } else {
          throw new NotSupportedException();
        }

        path = new string[ValueTables.GetIntAt(5)];
        path[ValueTables.GetIntAt(0)] = ResourceStringLoader.GetString(39966);
        // The edition name is lowercased and mapped to an edition code. An unknown edition throws
        // UnknownLicenseTypeException, just like an unknown license type.
        string editionName = SelectPath(productInfo, path).Value.ToLowerInvariant();
        int edition;
        if (editionName == ResourceStringLoader.GetString(39958))
          edition = ValueTables.GetIntAt(0);
        else if (editionName == ResourceStringLoader.GetString(39939))
          edition = ValueTables.GetIntAt(5);
        else if (editionName == ResourceStringLoader.GetString(39998))
          edition = ValueTables.GetIntAt(3);
        else
          throw new UnknownLicenseTypeException(ownerType);
        // Besides the base fields, a SignedLicense also keeps the access source and the edition
        // code.
        return new SignedLicense(revision, licenseId, issueDate, expiryDate, payload, envelopeText, source, edition);
      default:
        throw new UnknownLicenseTypeException(ownerType);
      }
    }
  }
}
