/*
 * Totals for one user over a From–To range: a summed amount and a payment count.
 */
namespace Terminal.Entities {
  public  class Period {
      //Итоговая сумма
      public decimal Amount {get;set;}
        //Итоговое количество платежей
        public int PaymentsCount {get;set;}

        public System.DateTime From {get;set;}
        
        public System.DateTime To {get;set;}
        
        public long UserId {get;set;}
    }
}
