namespace XNA.Controls
{
	/// <summary>
	/// Byte-backed with implicit values 0 to 2; OK is the default (0) value.
	/// </summary>
	public enum MessageBoxButtons : byte
	{
		/// <summary>
		/// Display OK button
		/// </summary>
		OK,
		/// <summary>
		/// Display OK and Cancel buttons
		/// </summary>
		OkCancel,
		/// <summary>
		/// Display Yes and No buttons
		/// </summary>
		YesNo,
		// Другие написания тех же значений, которыми пользуются вызывающие
		Ok = OK,
		OkOnly = OK,
		OKCancel = OkCancel,
		Yes = YesNo
	}
}
