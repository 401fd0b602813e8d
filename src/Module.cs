class Module
{
    /// <summary>
    /// Returns its argument unchanged, so every call site here passes 0 and gets 0.
    /// </summary>
    public static int Identity(int val1)
    {
        return val1;
    }
}
