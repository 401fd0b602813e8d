/*
 * Loads a license stored as an assembly resource of a licensed type, or falls back to a standard
 * license built from that assembly's major version when none is stored. It then checks licenses
 * for version, dates, calling assembly, signature and the host or machine they are bound to.
 * LicenseLoader2 runs this flow: LoadLicense reads the resource bytes and hands them to
 * LicenseLoader, ValidateLicense checks revision, dates and the caller's signing token, and
 * ValidateLicenseContent verifies the signature over a pipe-delimited UTF-8 encoding of the
 * license fields before matching the license source. The source classes lowercase names when
 * constructed, so comparisons against lowercased runtime values line up. The loading and
 * validation methods of LicenseLoader2 pass license exceptions through and wrap any other failure
 * in a license exception that carries the licensed type.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Each instance is tied to one licensed type; that type's assembly supplies the stored license and
/// the version, and every exception thrown here is built from it.
/// </summary>
internal sealed class LicenseLoader2
{
    private const String HostServerVariable = "HTTP_HOST";

    private const String HostHeader = "Host";

    private const String LicenseResourceName = "License.bin";

    /// <summary>
    /// Read from the assembly of LicenseLoader2 itself, found through GetType, not from the
    /// licensed type's assembly.
    /// </summary>
    private const String PublicKeyResourceName = ("Velravex.Shared.Licensing.Resources.Keys.LicenseSignaturePublicKey.bin");

    private Type licensedType;

    public LicenseLoader2(Type licensedType)
    {
        this.licensedType = licensedType;
    }

    /// <summary>
    /// Parses the full name into an AssemblyName to get the version; its Major is both the fallback
    /// license's value and the number ValidateLicense compares with the license revision.
    /// </summary>
    private static Version GetAssemblyVersion(Assembly assembly)
    {
        String fullName;
        AssemblyName assemblyName;
        fullName = assembly.FullName;
        assemblyName = new AssemblyName(fullName);
        return assemblyName.Version;
    }

    /// <summary>
    /// LicenseException subclasses are rethrown with their original stack trace; anything else
    /// becomes a LicenseReadException with the original as inner exception, so callers only need to
    /// handle the license family.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public LicenseBase LoadLicense(Byte[] key)
    {
        try
        {
            return this.LoadLicenseCore(key);
        }
        catch (LicenseException)
        {
            throw;
        }
        catch (Exception exception)
        {
            throw new LicenseReadException(this.licensedType, exception);
        }
    }

    private LicenseBase LoadLicenseCore(Byte[] key)
    {
        Assembly assembly;
        assembly = AssemblyLookup.GetAssembly(this.licensedType);
        return this.LoadLicenseFromAssembly(key, assembly);
    }

    /// <summary>
    /// The resource name match uses ordinal, case-sensitive string equality from List.Contains.
    /// With no resource, the fallback license is returned and the key is never used; a
    /// CryptographicException raised while loading is turned into InvalidLicenseKeyException.
    /// </summary>
    private LicenseBase LoadLicenseFromAssembly(Byte[] key, Assembly assembly)
    {
        try
        {
            Boolean hasLicense = new List<String>(assembly.GetManifestResourceNames()).Contains(LicenseResourceName);
            if (!hasLicense)
            {
                return new StandardLicense(GetAssemblyVersion(assembly).Major);
            }
            Byte[] licenseData;
            using (Stream stream = assembly.GetManifestResourceStream(LicenseResourceName))
            {
                // The whole resource is read with a single Read call into a buffer sized from the
                // stream length, cast to Int32.
                licenseData = new Byte[stream.Length];
                stream.Read(licenseData, ValueTables.GetIntAt(0), (Int32) stream.Length);
            }
            LicenseLoader loader = new LicenseLoader(this.licensedType);
            return loader.Load(licenseData, key);
        }
        catch (CryptographicException)
        {
            throw new InvalidLicenseKeyException(this.licensedType);
        }
    }

    /// <summary>
    /// Builds the exact bytes the signature covers: five fields joined by "|" and encoded as UTF-8.
    /// The slot each value fills comes from table lookups and sets the field order, so changing any
    /// index changes the signed bytes and existing signatures stop verifying. String.Format without
    /// a provider formats the dates with the current culture.
    /// </summary>
    public static Byte[] EncodeLicenseData(Guid licenseId, DateTime issueDate, DateTime expiryDate, Int32 revision, Int32 formatVersion)
    {
        Encoding encoding = Encoding.UTF8;
        String format = "{0}|{1}|{2}|{3}|{4}";
        Object[] values = new Object[ValueTables.GetIntAt(12)];
        values[ValueTables.GetIntAt(0)] = licenseId;
        values[ValueTables.GetIntAt(5)] = revision;
        values[ValueTables.GetIntAt(3)] = issueDate;
        values[ValueTables.GetIntAt(9)] = expiryDate;
        values[ValueTables.GetIntAt(8)] = LicenseTypeNames.GetTypeName(formatVersion);
        return encoding.GetBytes(String.Format(format, values));
    }

    /// <summary>
    /// The checks run in order: the assembly's major version must equal the license revision, and
    /// the current time must lie between issue and expiry. Only licenses whose FormatVersion equals
    /// table entry 3 go on to the caller check. That check finds the nearest stack frame from
    /// another assembly and requires its public key token to match the licensed assembly's token
    /// byte for byte.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ValidateLicense(LicenseBase license)
    {
        try
        {
            Assembly assembly;
            assembly = AssemblyLookup.GetAssembly(this.licensedType);
            Int32 major, revision;
            major = GetAssemblyVersion(assembly).Major;
            revision = license.Revision;
            if (major != revision)
            {
                throw new LicenseValidationException(this.licensedType);
            }
            DateTime now;
            now = DateTime.Now;
            // Both sides are converted to UTC; DateTime.Now is local, and dates of Unspecified
            // kind are treated as local by ToUniversalTime.
            if (now.ToUniversalTime() > license.ExpiryDate.ToUniversalTime())
            {
                throw new LicenseKeyException(this.licensedType);
            }
            DateTime current;
            current = DateTime.Now;
            if (current.ToUniversalTime() < license.IssueDate.ToUniversalTime())
            {
                throw new LicenseValidationException(this.licensedType);
            }
            if (license.FormatVersion != ValueTables.GetIntAt(3))
            {
                return;
            }
            StackFrame[] frames;
            // The captured frames start with this method, which belongs to the licensed assembly,
            // so the loop below steps past it and any other frames from the same assembly.
            frames = new StackTrace().GetFrames();
            Assembly ownAssembly;
            Assembly callerAssembly;
            ownAssembly = this.licensedType.Assembly;
            callerAssembly = ownAssembly;
            Int32 index;
            index = ValueTables.GetIntAt(0);
            // The loop stops at the first frame whose declaring type lives elsewhere; if the stack
            // runs out first, callerAssembly stays equal to the own assembly and the next check
            // throws.
            while (index < frames.Length && callerAssembly == ownAssembly)
            {
                StackFrame frame;
                frame = frames[index];
                callerAssembly = frame.GetMethod().DeclaringType.Assembly;
                index += ValueTables.GetIntAt(5);
            }
            if (ownAssembly == callerAssembly)
            {
                throw new InvalidLicenseException(this.licensedType);
            }
            AssemblyName ownName;
            ownName = new AssemblyName(ownAssembly.FullName);
            Byte[] ownToken, callerToken;
            ownToken = ownName.GetPublicKeyToken();
            AssemblyName callerName;
            callerName = new AssemblyName(callerAssembly.FullName);
            callerToken = callerName.GetPublicKeyToken();
            // An unsigned licensed assembly has no token and raises UnknownLicenseTypeException,
            // while an unsigned caller or a token of a different length raises
            // InvalidLicenseException.
            if (ownToken == null)
            {
                throw new UnknownLicenseTypeException(this.licensedType);
            }
            if (callerToken == null || ownToken.Length != callerToken.Length)
            {
                throw new InvalidLicenseException(this.licensedType);
            }
            // matches starts from table entry 5 and is reset from table entry 0 at the first
            // differing byte, and the loop then stops.
            Boolean matches;
            matches = ValueTables.GetIntAt(5) != 0;
            Int32 position;
            position = ValueTables.GetIntAt(0);
            while (position < ownToken.Length)
            {
                if (ownToken[position] != callerToken[position])
                {
                    matches = ValueTables.GetIntAt(0) != 0;
                    break;
                }
                position += ValueTables.GetIntAt(5);
            }
            if (matches)
            {
                return;
            }
            throw new InvalidLicenseException(this.licensedType);
        }
        catch (LicenseException)
        {
            throw;
        }
        catch (Exception exception)
        {
            throw new LicenseReadException(this.licensedType, exception);
        }
    }

    /// <summary>
    /// Re-encodes the license's own fields, so any field changed after signing makes verification
    /// fail. Failures that are not license exceptions are wrapped as InvalidLicenseKeyException
    /// with the cause kept as inner exception.
    /// </summary>
    public void VerifyLicenseSignature(LicenseBase license, Byte[] key)
    {
        try
        {
            Byte[] data;
            data = EncodeLicenseData(license.LicenseId, license.IssueDate, license.ExpiryDate, license.Revision, license.FormatVersion);
            this.VerifySignature(license.FormatVersion, license.Payload, data, key);
        }
        catch (LicenseException)
        {
            throw;
        }
        catch (Exception exception)
        {
            throw new InvalidLicenseKeyException(this.licensedType, exception);
        }
    }

    /// <summary>
    /// The signature is verified first for every license. Only a license whose FormatVersion equals
    /// table entry 5, the value SignedLicense reports, is cast to SignedLicense and checked against
    /// its source. EditionSource checks the web request host and MachineNameSource checks the
    /// machine name; any other source type is accepted once the signature holds.
    /// </summary>
    public void ValidateLicenseContent(LicenseBase license, Byte[] key)
    {
        try
        {
            LicenseBase signedBase;
            Byte[] signatureKey;
            signedBase = license;
            signatureKey = key;
            this.VerifyLicenseSignature(signedBase, signatureKey);
            if (license.FormatVersion != ValueTables.GetIntAt(5))
            {
                return;
            }
            SignedLicense signedLicense;
            signedLicense = (SignedLicense) license;
            LicenseSourceBase source = signedLicense.Source;
            if (source is EditionSource)
            {
                AssemblyName webAssemblyName;
                Assembly webAssembly;
                // System.Web is loaded at runtime by strong name. When it cannot be found, the
                // FileNotFoundException becomes LicenseDecodeException, so an edition-bound
                // license fails outside a host that provides it.
                webAssemblyName = new AssemblyName("System.Web, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
                webAssembly = null;
                try
                {
                    webAssembly = Assembly.Load(webAssemblyName);
                }
                catch (FileNotFoundException)
                {
                    throw new LicenseDecodeException(this.licensedType);
                }
                Type contextType;
                contextType = webAssembly.GetType("System.Web.HttpContext");
                Type requestType;
                requestType = webAssembly.GetType("System.Web.HttpContext");
                Object context;
                // HttpContext.Current is read as a static property and is null when no request is
                // in progress, which raises LicenseNameException.
                context = contextType.GetProperty("Current", (BindingFlags) ValueTables.GetIntAt(25)).GetValue(null, null);
                if (context == null)
                {
                    throw new LicenseNameException(this.licensedType);
                }
                Object request;
                request = contextType.GetProperty("Request", (BindingFlags) ValueTables.GetIntAt(26)).GetValue(context, null);
                Boolean isCustomErrorEnabled;
                isCustomErrorEnabled = (Boolean) requestType.GetProperty("IsCustomErrorEnabled", (BindingFlags) ValueTables.GetIntAt(26)).GetValue(request, null);
                // When this flag read from the request is true, the host check is skipped and the
                // license is accepted.
                if (isCustomErrorEnabled)
                {
                    return;
                }
                NameValueCollection headers;
                headers = (NameValueCollection) requestType.GetProperty("Headers", (BindingFlags) ValueTables.GetIntAt(26)).GetValue(request, null);
                String host;
                // The Host header and the HTTP_HOST server variable are both lowercased
                // invariantly to match ProductEdition, which EditionSource stores in lowercase.
                host = headers[HostHeader].ToLowerInvariant();
                NameValueCollection variables;
                variables = (NameValueCollection) requestType.GetProperty("Item", (BindingFlags) ValueTables.GetIntAt(26)).GetValue(request, null);
                String serverHost;
                serverHost = variables[HostServerVariable].ToLowerInvariant();
                String[] hosts;
                hosts = new String[ValueTables.GetIntAt(3)];
                hosts[ValueTables.GetIntAt(0)] = host;
                hosts[ValueTables.GetIntAt(5)] = serverHost;
                EditionSource edition;
                edition = (EditionSource) source;
                Boolean matched;
                matched = ValueTables.GetIntAt(0) != 0;
                Int32 index;
                index = ValueTables.GetIntAt(0);
                while (index < hosts.Length)
                {
                    String candidate;
                    candidate = hosts[index];
                    Boolean isExact;
                    isExact = edition.ProductEdition == candidate;
                    Boolean isPrefixed;
                    isPrefixed = String.Format("{0}.www", edition.ProductEdition) == candidate;
                    if (isExact || isPrefixed)
                    {
                        matched = ValueTables.GetIntAt(5) != 0;
                        break;
                    }
                    index += ValueTables.GetIntAt(5);
                }
                if (matched)
                {
                    return;
                }
                // Reached only when neither host value matched.
                throw new LicenseCountException(this.licensedType);
            }
            if (!(source is MachineNameSource))
            {
                return;
            }
            MachineNameSource machine;
            Boolean sameMachine;
            machine = (MachineNameSource) source;
            // Both names are lowercased, so a license stored for "BUILD01" matches a machine
            // reporting "build01"; a mismatch raises LicenseDateException.
            sameMachine = machine.MachineName == Environment.MachineName.ToLowerInvariant();
            if (!sameMachine)
            {
                throw new LicenseDateException(this.licensedType);
            }
        }
        catch (LicenseException)
        {
            throw;
        }
        catch (Exception exception)
        {
            throw new InvalidLicenseKeyException(this.licensedType, exception);
        }
    }

    /// <summary>
    /// For the format equal to table entry 5, a key is required and the payload is decrypted with
    /// it before verification. For format 0, a key must not be supplied. Any other format verifies
    /// the payload as given. The decrypted or raw payload is then checked as an RSA signature over
    /// data.
    /// </summary>
    private void VerifySignature(Int32 formatVersion, Byte[] payload, Byte[] data, Byte[] key)
    {
        if (formatVersion == ValueTables.GetIntAt(5))
        {
            if (key == null)
            {
                throw new LicenseVersionException(this.licensedType);
            }
            payload = DecryptPayload(payload, key);
        }
        else if (formatVersion == 0)
        {
            if (key != null)
            {
                throw new LicenseSignatureException(this.licensedType);
            }
        }
        Byte[] publicKey;
        Type type;
        type = this.GetType();
        Assembly assembly;
        assembly = AssemblyLookup.GetAssembly(type);
        using (Stream stream = assembly.GetManifestResourceStream(PublicKeyResourceName))
        {
            publicKey = new Byte[stream.Length];
            stream.Read(publicKey, ValueTables.GetIntAt(0), (Int32) stream.Length);
        }
        SignatureVerifier.VerifySignature(this.licensedType, data, publicKey, payload);
    }

    /// <summary>
    /// The key holds the cipher key followed by the IV, each of the length given by table entry 21;
    /// a shorter key makes Array.Copy throw an ArgumentException, which the calling methods wrap as
    /// a license exception.
    /// </summary>
    private static Byte[] DecryptPayload(Byte[] data, Byte[] key)
    {
        Byte[] iv, cryptoKey;
        cryptoKey = new Byte[ValueTables.GetIntAt(21)];
        iv = new Byte[ValueTables.GetIntAt(21)];
        Array.Copy(key, cryptoKey, ValueTables.GetIntAt(21));
        Array.Copy(key, ValueTables.GetIntAt(21), iv, ValueTables.GetIntAt(0), ValueTables.GetIntAt(21));
        Byte[] result;
        using (MemoryStream output = new MemoryStream())
        {
            using (MemoryStream input = new MemoryStream(data))
            {
                Byte[] decrypted = SymmetricDecryptor.Decrypt(cryptoKey, iv, input);
                // The decrypted bytes are copied to output in buffer-sized chunks; the loop ends
                // after a Read that returns 0, whose write adds nothing.
                using (MemoryStream reader = new MemoryStream(decrypted, ValueTables.GetIntAt(0) != 0))
                {
                    Int32 read = ValueTables.GetIntAt(0);
                    Byte[] buffer = new Byte[ValueTables.GetIntAt(14)];
                    do
                    {
                        read = reader.Read(buffer, ValueTables.GetIntAt(0), buffer.Length);
                        output.Write(buffer, ValueTables.GetIntAt(0), read);
                    }
                    while (read > ValueTables.GetIntAt(0));
                }
            }
            result = output.ToArray();
        }
        return result;
    }
}

/// <summary>
/// No members; ValidateLicenseContent tells the sources apart by their concrete types.
/// </summary>
internal abstract class LicenseSourceBase
{
    protected LicenseSourceBase()
    {
    }
}

/// <summary>
/// FormatVersion is fixed to table entry 5, the value VerifySignature and ValidateLicenseContent
/// test for before decrypting and checking the source. A null source is rejected in the
/// constructor.
/// </summary>
internal sealed class SignedLicense : LicenseBase
{
    private readonly LicenseSourceBase source;

    private readonly Int32 tier;

    public override Int32 FormatVersion
    {
        get
        {
            return ValueTables.GetIntAt(5);
        }
    }

    public LicenseSourceBase Source
    {
        get
        {
            return this.source;
        }
    }

    public Int32 Tier
    {
        get
        {
            return this.tier;
        }
    }

    internal SignedLicense(Int32 revision, Guid licenseId, DateTime issueDate, DateTime expiryDate, Byte[] payload, String licensee, LicenseSourceBase source, Int32 tier)
        : base(revision, licenseId, issueDate, expiryDate, payload, licensee)
    {
        if (source == null)
        {
            throw new ArgumentNullException("source");
        }
        this.source = source;
        this.tier = tier;
    }
}

/// <summary>
/// Keeps the key exactly as given, case included, unlike the name and edition sources; a null or
/// empty key raises ArgumentNullException.
/// </summary>
internal class LicenseKeySource : LicenseSourceBase
{
    private String licenseKey;

    public String LicenseKey
    {
        get
        {
            return this.licenseKey;
        }
    }

    public LicenseKeySource(String key)
    {
        if (String.IsNullOrEmpty(key))
        {
            throw new ArgumentNullException("key");
        }
        this.licenseKey = key;
    }
}

/// <summary>
/// Keeps the key as given with its case; a null or empty key raises ArgumentNullException.
/// </summary>
internal class MachineKeySource : LicenseSourceBase
{
    private String machineKey;

    public String MachineKey
    {
        get
        {
            return this.machineKey;
        }
    }

    public MachineKeySource(String key)
    {
        if (String.IsNullOrEmpty(key))
        {
            throw new ArgumentNullException("key");
        }
        this.machineKey = key;
    }
}

/// <summary>
/// Stores the name lowercased so that ValidateLicenseContent can compare it with the lowercased
/// Environment.MachineName.
/// </summary>
internal class MachineNameSource : LicenseSourceBase
{
    private String machineName;

    public String MachineName
    {
        get
        {
            return this.machineName;
        }
    }

    public MachineNameSource(String machineName)
    {
        if (String.IsNullOrEmpty(machineName))
        {
            throw new ArgumentNullException("machineName");
        }
        this.machineName = machineName.ToLowerInvariant();
    }
}

/// <summary>
/// Stores the edition lowercased, matching the lowercased host values compared in
/// ValidateLicenseContent.
/// </summary>
internal class EditionSource : LicenseSourceBase
{
    private String productEdition;

    public String ProductEdition
    {
        get
        {
            return this.productEdition;
        }
    }

    public EditionSource(String edition)
    {
        if (String.IsNullOrEmpty(edition))
        {
            throw new ArgumentNullException("edition");
        }
        this.productEdition = edition.ToLowerInvariant();
    }
}

/// <summary>
/// Sets the process-wide static RSACryptoServiceProvider.UseMachineKeyStore from table entry 5
/// before creating the provider, then imports the public key as a CSP blob and checks the signature
/// against a SHA-1 hash of data. A failed check raises UnknownLicenseTypeException, and the catch
/// rethrows whenever verified has not yet been set from table entry 5, so import and verification
/// errors reach the caller.
/// </summary>
internal static class SignatureVerifier
{
    internal static void VerifySignature(Type licensedType, Byte[] data, Byte[] publicKey, Byte[] signature)
    {
        Int32 useMachineStore = ValueTables.GetIntAt(5);
        RSACryptoServiceProvider.UseMachineKeyStore = useMachineStore != 0;
        Boolean verified = ValueTables.GetIntAt(0) != 0;
        try
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(ValueTables.GetIntAt(17)))
            {
                rsa.PersistKeyInCsp = ValueTables.GetIntAt(0) != 0;
                rsa.ImportCspBlob(publicKey);
                if (!rsa.VerifyData(data, new SHA1Managed(), signature))
                {
                    throw new UnknownLicenseTypeException(licensedType);
                }
                verified = ValueTables.GetIntAt(5) != 0;
            }
        }
        catch (Exception)
        {
            if (!verified)
            {
                throw;
            }
        }
    }
}

internal static class LicenseEncoding
{
    /// <summary>
    /// Null or empty text yields null rather than an error. Otherwise the Base64 bytes must have
    /// exactly the length of table entry 24, and the bytes that follow the payload, whose length is
    /// table entry 20, must equal the SHA-1 hash of that payload.
    /// </summary>
    public static Byte[] DecodeLicense(Type licensedType, String text)
    {
        if (String.IsNullOrEmpty(text))
        {
            return null;
        }
        try
        {
            // Surrounding whitespace is trimmed first; malformed Base64 raises FormatException,
            // which is reported as InvalidLicenseKeyException.
            Byte[] bytes = Convert.FromBase64String(text.Trim());
            if (bytes.Length != ValueTables.GetIntAt(24))
            {
                throw new InvalidLicenseKeyException(licensedType);
            }
            Byte[] payload = new Byte[ValueTables.GetIntAt(20)];
            Array.Copy(bytes, payload, payload.Length);
            Byte[] hash = Sha1Hasher.ComputeSha1(payload);
            for (Int32 index = ValueTables.GetIntAt(0); index < hash.Length; index += ValueTables.GetIntAt(5))
            {
                if (hash[index] != bytes[ValueTables.GetIntAt(20) + index])
                {
                    throw new InvalidLicenseKeyException(licensedType);
                }
            }
            return payload;
        }
        catch (FormatException)
        {
            throw new InvalidLicenseKeyException(licensedType);
        }
    }

    /// <summary>
    /// Does the reverse of DecodeLicense: appends the 20-byte SHA-1 hash of data and Base64-encodes
    /// the result; null input gives null.
    /// </summary>
    public static String EncodeLicense(Byte[] data)
    {
        if (data == null)
        {
            return null;
        }
        Byte[] hash = Sha1Hasher.ComputeSha1(data);
        Byte[] combined = new Byte[data.Length + hash.Length];
        Array.Copy(data, combined, data.Length);
        Array.Copy(hash, ValueTables.GetIntAt(0), combined, data.Length, hash.Length);
        return Convert.ToBase64String(combined);
    }
}

internal static class Sha1Hasher
{
    /// <summary>
    /// Creates a new SHA1Managed on each call and returns the 20-byte digest.
    /// </summary>
    internal static Byte[] ComputeSha1(Byte[] data)
    {
        return new SHA1Managed().ComputeHash(data);
    }
}

/// <summary>
/// FormatVersion comes from table entry 0; the license has no source, so ValidateLicenseContent
/// stops after checking the signature.
/// </summary>
internal sealed class TrialLicense : LicenseBase
{
    public override Int32 FormatVersion
    {
        get
        {
            return ValueTables.GetIntAt(0);
        }
    }

    internal TrialLicense(Int32 revision, Guid licenseId, DateTime issueDate, DateTime expiryDate, Byte[] payload, String licensee)
        : base(revision, licenseId, issueDate, expiryDate, payload, licensee)
    {
    }
}

internal class FlaggedNode : NamedElement
{
    public Int32 flags;

    public ValueDescriptor[] nodes;

    public ValueDescriptor[] attributes;

    public ValueDescriptor parent;

    /// <summary>
    /// Bit 0 of flags; clearing masks with -2, which keeps every other bit, so flags 3 becomes 2.
    /// </summary>
    public Boolean IsEnabled
    {
        get
        {
            return (this.flags & 1) == 1;
        }
        set
        {
            if (value)
            {
                this.flags |= 1;
                return;
            }
            this.flags &= -2;
        }
    }

    /// <summary>
    /// Bit 1 of flags; clearing masks with -3, so flags 3 becomes 1 and bit 0 is left alone.
    /// </summary>
    public Boolean IsVerified
    {
        get
        {
            return (this.flags & 2) == 2;
        }
        set
        {
            if (value)
            {
                this.flags |= 2;
                return;
            }
            this.flags &= -3;
        }
    }

    public FlaggedNode(String name)
        : base(name)
    {
    }
}

/// <summary>
/// For a static method, one delegate is built in the constructor and reused, and the target is
/// ignored. For an instance method, a new delegate bound to the target is created on every call.
/// Both paths go through DynamicInvoke, so the arguments must fit the delegate type's parameters.
/// </summary>
internal sealed class DynamicMethodInvoker
{
    private DynamicMethod method;

    private Type delegateType;

    private Delegate staticDelegate;

    public DynamicMethodInvoker(DynamicMethod method, Type delegateType, Boolean isStatic)
    {
        this.method = method;
        this.delegateType = delegateType;
        if (isStatic)
        {
            this.staticDelegate = this.method.CreateDelegate(delegateType);
        }
    }

    public Object Invoke(Object target, Object[] arguments)
    {
        Delegate cached = this.staticDelegate;
        if (cached != null)
        {
            return this.staticDelegate.DynamicInvoke(arguments);
        }
        Delegate bound = this.method.CreateDelegate(this.delegateType, target);
        return bound.DynamicInvoke(arguments);
    }
}
