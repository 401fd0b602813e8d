class Module
{
    /// <summary>
    /// Returns its argument unchanged.
    /// </summary>
    public static int Identity(int val1)
    {
        return val1;
    }
}
