/// <summary>
/// The code's own constant table, read by index wherever a number is needed.
/// </summary>
internal static class ValueTables
{
    private static readonly int[] Ints =
    {
        0, 80, 8080, 2, 23, 1, 8, 90, 4, 3, 91, 1080, 5,
        0, // 13: no caller
        8192, 200, 300, 2048, 4096, 128, 32, 16, 13, 10, 52, 24, 20
    };

    /// <summary>
    /// Entries 0 and 1 have no caller; 2 is the default timeout in seconds and 3 the licence
    /// re-check interval in minutes.
    /// </summary>
    private static readonly double[] Doubles = { 0, 0, 30, 60 };

    internal static int GetIntAt(int index)
    {
        return Ints[index];
    }

    internal static double GetDoubleAt(int index)
    {
        return Doubles[index];
    }
}
