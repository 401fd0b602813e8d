/// <summary>
/// Mutable holder for one boolean, read and written through Enabled.
/// </summary>
internal class FlagHolder
{
	private bool enabled;
	public bool Enabled
	{
		get
		{
			return enabled;
		}
		set
		{
			enabled = value;
		}
	}
}
