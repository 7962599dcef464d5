namespace Terminal.Entities
{
	/// <summary> Сумма и позиции из словаря на которые она распределяется </summary>
	public class ChangeItems
	{
		/// <summary> Исходная сумма </summary>
		public decimal FromPayAmount { get; set; }

		/// <summary> Конечная сумма </summary>
		public decimal ToPayAmount { get; set; }

		/// <summary> Позиции </summary>
		public ItemsResidueEntity[] Items { get; set; }
	}

	/// <summary> Позиция из словаря </summary>
	public class ItemsResidueEntity
	{
		/// <summary> Код позиции </summary>
		public int Id { get; set; }

		/// <summary> Изображение </summary>
		public string Image { get; set; }
	}
}
