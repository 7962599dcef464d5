namespace Terminal.Entities
{
	/// <summary>
	/// Stored as a byte. The values 0x00 and 0x01 are what is written out.
	/// </summary>
	public enum FontSize : byte
	{
		// for 2x1 ( 20 x 36 )
		/// <summary>
		/// 20х36
		/// </summary>
		Default = 0x00,

		// for 1x1 ( 42 x 48 )
		/// <summary>
		/// 36х36
		/// </summary>
		Small = 0x01,

		// Names the callers use: another spelling gets the value of that member, a new meaning a new number.
		Standard = Default,
		small = Small,
		Font9x17 = Small,
		Size09 = Small,
		Middle = 0x02,
	}
}
