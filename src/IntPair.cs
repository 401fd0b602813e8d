/// <summary>
/// Mutable value type that holds two public integers, First and Second.
/// </summary>
internal struct IntPair
{
	public int First;
	public int Second;
}
