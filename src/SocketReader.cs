/*
 * Reads text from a socket until it holds a complete terminated line or the peer closes the
 * connection. Received bytes are appended to the writer's Payload stream and decoded into its
 * TextBuilder. StartReceive checks that text for a line before issuing the next BeginReceive, so
 * receiving and scanning alternate in one loop. Rounds that complete synchronously continue on the
 * same stack, while later completions resume through the static callback. The outcome is reported
 * once through Complete, with either the writer or the exception.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

internal class SocketReader : AsyncOperation<BufferedTextWriter> {
  /// <summary>
  /// One static delegate is shared by every reader; the reader itself travels as the async state.
  /// </summary>
  static readonly AsyncCallback receiveCallback = new AsyncCallback(OnReceiveCompleted);
  private readonly Socket socket;
  private readonly FlagHolder flagHolder;
  /// <summary>
  /// Starts from a table value and is ANDed with each receive's flag, so once any receive completes
  /// asynchronously it stays false. It decides whether errors are rethrown to the caller or passed
  /// to Complete.
  /// </summary>
  protected volatile bool completedSynchronously;
  private readonly byte[] receiveBuffer;
  private readonly char[] charBuffer;
  private readonly BufferedTextWriter writer;
  private readonly Decoder decoder;
  /// <summary>
  /// A null socket, flag holder or encoding throws ArgumentNullException. A null writer is replaced
  /// by a new BufferedTextWriter sized from the receive buffer length.
  /// </summary>
  public SocketReader(Socket socket, Encoding encoding, BufferedTextWriter writer, FlagHolder flagHolder, AsyncCallback callback, object state) : base(callback, state) {
    if (socket == null) throw new ArgumentNullException(ResourceStringLoader.GetString(33643));
    if (flagHolder == null) throw new ArgumentNullException(ResourceStringLoader.GetString(33636));
    if (encoding == null) throw new ArgumentNullException(ResourceStringLoader.GetString(33564));
    this.socket = socket;
    this.flagHolder = flagHolder;
    decoder = encoding.GetDecoder();
    completedSynchronously = ValueTables.GetIntAt(5) != 0;
    receiveBuffer = new byte[ValueTables.GetIntAt(18)];
    // Sized for the most characters a full receive buffer can decode to, plus extra room, so a
    // single Convert call has space for its output.
    charBuffer = new char[encoding.GetMaxCharCount(ValueTables.GetIntAt(18)) + ValueTables.GetIntAt(5)];
    if (writer != null)
      this.writer = writer;
    else
      this.writer = new BufferedTextWriter(ValueTables.GetIntAt(18) + encoding.GetMaxByteCount(ValueTables.GetIntAt(5)), ValueTables.GetIntAt(18));
  }
  public void StartReceive() {
    try {
      // Already-decoded text is scanned first, so a line left over from an earlier receive
      // completes without another socket call.
      writer.Label = ExtractLine();
      if (writer.Label != null) {
        Complete(writer, completedSynchronously);
        return;
      }
      IAsyncResult result = socket.BeginReceive(receiveBuffer, ValueTables.GetIntAt(0), receiveBuffer.Length, (SocketFlags)ValueTables.GetIntAt(0), receiveCallback, this);
      if (result.CompletedSynchronously)
        OnReceive(result);
    } catch (Exception ex) {
      // On the synchronous path the exception reaches the caller of StartReceive; otherwise it is
      // delivered through Complete.
      if (completedSynchronously)
        throw;
      Complete(completedSynchronously, ex);
    }
  }
  static void OnReceiveCompleted(IAsyncResult result) {
    // Synchronous completions are skipped here because StartReceive calls OnReceive itself, so
    // each result is handled once.
    if (result.CompletedSynchronously)
      return;
    SocketReader reader = (SocketReader)result.AsyncState;
    reader.OnReceive(result);
  }
  void OnReceive(IAsyncResult result) {
    try {
      completedSynchronously &= result.CompletedSynchronously;
      int read = socket.EndReceive(result);
      // Zero bytes means the peer has closed. The writer is flagged, and if the holder's flag is
      // enabled, the remaining decoded text without a terminator becomes the label; otherwise the
      // label stays null from the last ExtractLine.
      if (read == 0) {
        writer.IsEnabled = ValueTables.GetIntAt(5) != 0;
        if (flagHolder.Enabled)
          writer.Label = writer.TextBuilder.ToString();
        Complete(writer, completedSynchronously);
        return;
      }
      // New bytes are appended after any bytes of a split character kept from the previous decode.
      writer.Payload.Write(receiveBuffer, ValueTables.GetIntAt(0), read);
      DecodeReceived();
      // Re-entering StartReceive first looks for a complete line in the newly decoded text.
      this.StartReceive();
    } catch (Exception ex) {
      if (completedSynchronously)
        throw;
      Complete(completedSynchronously, ex);
    }
  }
  /// <summary>
  /// Decodes every byte buffered so far and appends the characters to TextBuilder; the decoder is
  /// not flushed, so it keeps the bytes of a character split across receives for the next pass.
  /// </summary>
  void DecodeReceived() {
    writer.Payload.Seek(ValueTables.GetIntAt(0), (SeekOrigin)ValueTables.GetIntAt(0));
    byte[] bytes = writer.Payload.ToArray();
    int bytesUsed;
    int charsUsed;
    bool completed;
    decoder.Convert(bytes, ValueTables.GetIntAt(0), bytes.Length, charBuffer, ValueTables.GetIntAt(0), charBuffer.Length, ValueTables.GetIntAt(0) != 0, out bytesUsed, out charsUsed, out completed);
    // Payload is emptied and refilled with only the bytes the decoder did not consume.
    writer.Payload.SetLength(ValueTables.GetIntAt(0));
    if (bytesUsed < bytes.Length)
      writer.Payload.Write(bytes, bytesUsed, bytes.Length - bytesUsed);
    writer.TextBuilder.Append(charBuffer, ValueTables.GetIntAt(0), charsUsed);
  }
  /// <summary>
  /// Scans TextBuilder for two table characters in a row. At the first such pair it returns the
  /// leading text, whose length is the end index minus a table value, and removes everything
  /// through the pair. It returns null and leaves the text untouched when no pair exists.
  /// </summary>
  string ExtractLine() {
    bool afterCarriageReturn = (byte)ValueTables.GetIntAt(0) != 0;
    for (int index = ValueTables.GetIntAt(0); index < writer.TextBuilder.Length; index += ValueTables.GetIntAt(5)) {
      char current = writer.TextBuilder[index];
      if (current == ValueTables.GetIntAt(22)) {
        afterCarriageReturn = (byte)ValueTables.GetIntAt(5) != 0;
        continue;
      }
      // The second character counts only directly after the first; any other character resets the
      // flag, so a lone first character is ignored.
      if (current == ValueTables.GetIntAt(23) && afterCarriageReturn) {
        int end = index + ValueTables.GetIntAt(5);
        int length = end - ValueTables.GetIntAt(3);
        string line = writer.TextBuilder.ToString(ValueTables.GetIntAt(0), length);
        writer.TextBuilder.Remove(ValueTables.GetIntAt(0), end);
        return line;
      }
      afterCarriageReturn = (byte)ValueTables.GetIntAt(0) != 0;
    }
    return null;
  }
}
