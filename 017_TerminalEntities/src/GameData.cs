namespace Terminal.Entities
{
	 public class GameData
	 {
		  /// <summary>
		  /// The game is shown when the transaction sum is at or above FundsAmountMore.
		  /// </summary>
		  public class ConditionForGame
		  {
				/// <summary>
				/// Если сумма транзакции больше или равна данной суммы - показывать окно игры
				/// </summary>
				public decimal FundsAmountMore { get; set; }
		  }

		  public ConditionForGame Condition{ get; set; }
		  public GameWcfService.GameRating[] Rating { get; set; }
	 }
}
