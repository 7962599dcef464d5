namespace Terminal.Entities
{
	/// <summary> Описывает изображение </summary>
	public class ImgHotlinkInfo
	{
		/// <summary> Изображение </summary>
		public string Image { get; set; }

		/// <summary> Хэш Md5 </summary>
		public string Md5 { get; set; }
	}
}
