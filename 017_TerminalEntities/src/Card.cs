/*
 * Plain data holder for a card with numeric id, name and number.
 */
using System;

namespace Terminal.Entities {
    public class Card {
        public Int32 Id { get; set; }
        public String Name { get; set; }
        public String Number { get; set; }
    }
}
