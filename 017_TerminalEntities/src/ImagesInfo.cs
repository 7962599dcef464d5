namespace Terminal.Entities
{
	/// <summary> Описывает изображение </summary>
	public class ImagesInfo
	{
		/// <summary> Контент в стиле base64 </summary>
		public string Image { get; set; }

		/// <summary> Md5 хэш </summary>
		public string Md5 { get; set; }
	}
}
