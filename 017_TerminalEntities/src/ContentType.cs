namespace Terminal.Entities
{
	/// <summary>
	/// The values are fixed as 0 and 1.
	/// </summary>
	public enum ContentType
	{
		/// <summary>
		/// Изображение
		/// </summary>
		Image = 0,

		/// <summary>
		/// Видео
		/// </summary>
		Video = 1
	}
}
