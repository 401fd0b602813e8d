/*
 * Finds the first position where one byte list occurs inside another by comparing the lists at
 * each start offset in turn.
 */
using System.Collections.Generic;

internal static class ByteSequence
{
    internal static int IndexOf(List<byte> buffer, List<byte> bytesToMatch)
    {
        // For example, buffer [1,2,3,2,3] with pattern [2,3] returns 1. A pattern longer than the
        // buffer returns -1, and an empty pattern returns 0.
        for (int i = 0; i <= buffer.Count - bytesToMatch.Count; i++)
        {
            if (Matches(buffer, bytesToMatch, i))
            {
                return i;
            }
        }

        return -1;
    }

    private static bool Matches(List<byte> buffer, List<byte> bytesToMatch, int startIndex)
    {
        int endIndex = bytesToMatch.Count + startIndex;
        // Stops reads past the end of the buffer.
        if (endIndex > buffer.Count)
        {
            return false;
        }

        for (int i = 0; i < bytesToMatch.Count; i++)
        {
            byte bytesMatch = bytesToMatch[i];
            byte value = buffer[i + startIndex];
            if (bytesMatch != value)
            {
                return false;
            }
        }

        return true;
    }
}
