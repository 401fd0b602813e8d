/*
 * Decrypts a whole stream with Rijndael using the given key and IV and returns the plaintext
 * bytes. The mode, block size, feedback size and padding all come from the value table.
 */
using System.IO;
using System.Security.Cryptography;

internal static class SymmetricDecryptor {
  internal static byte[] Decrypt(byte[] key, byte[] iv, Stream input) {
    SymmetricAlgorithm algorithm = null;
    try {
      RijndaelManaged rijndael = new RijndaelManaged();
      rijndael.Mode = (CipherMode)ValueTables.GetIntAt(5);
      rijndael.BlockSize = ValueTables.GetIntAt(19);
      rijndael.FeedbackSize = ValueTables.GetIntAt(19);
      rijndael.Padding = (PaddingMode)ValueTables.GetIntAt(3);
      algorithm = rijndael;
      // The input is read in chunks through the CryptoStream into memory. A wrong key or corrupt
      // data surfaces as a CryptographicException during reading, and disposing the CryptoStream
      // also closes the input stream.
      using (ICryptoTransform decryptor = algorithm.CreateDecryptor(key, iv))
      using (CryptoStream cryptoStream = new CryptoStream(input, decryptor, (CryptoStreamMode)ValueTables.GetIntAt(0)))
      using (MemoryStream output = new MemoryStream()) {
        byte[] buffer = new byte[ValueTables.GetIntAt(18)];
        int read;
        while ((read = cryptoStream.Read(buffer, ValueTables.GetIntAt(0), ValueTables.GetIntAt(18))) > ValueTables.GetIntAt(0)) {
          output.Write(buffer, ValueTables.GetIntAt(0), read);
        }
        return output.ToArray();
      }
    } finally {
      // Disposes the algorithm whether decryption succeeds or throws.
      if (algorithm != null) {
        algorithm.Dispose();
        algorithm = null;
      }
    }
  }
}
