namespace Terminal.Entities
{
	public class AnimationInfoForPushAuth
	{
		/// <summary>Провайдер</summary>
		public string PushProvider { get; set; }
		/// <summary>frame / sec</summary>
		public uint FPS{get; set;}
		/// <summary>Количество кадров в анимации</summary>
		public uint SlidesCount {get; set;}
		/// <summary>Доминирующий цвет кнопки</summary>
		public string Color {get; set;}
	}
}
