namespace VAX_arm64.Interop
{
	/// <summary>Keys of the properties Visual Assist keeps on quick info sessions and buffers.</summary>
	public enum VaQIProperty
	{
	}
}
