namespace VAX_arm64.Interop
{
	/// <summary>Keys of the properties Visual Assist keeps on quick info sources.</summary>
	public enum VaQIProperty
	{
		ToolTipSpan,
		ToolTipContent
	}
}
