/*
 * Data contracts for the statistics reply: an integer result, an array of GameRating entries, two
 * unsigned place values and a description, where each rating pairs a unit string with an unsigned
 * maximum score and game time.
 */
using System.Runtime.Serialization;

namespace GameWcfService
{
    [DataContract]
    public class GameResultResponce
    {
        [DataMember]
        public int Result { get; set; }

        [DataMember]
        public GameRating[] Rating { get; set; }

        [DataMember]
        public uint PlaceRatingSistema { get; set; }

        [DataMember]
        public uint PlaceRatingPoint { get; set; }

        [DataMember]
        public string Description { get; set; }
    }

    [DataContract]
    public class GameRating
    {
        [DataMember]
        public string Unit { get; set; }

        [DataMember]
        public uint MaxScore { get; set; }

        [DataMember]
        public uint GameTime { get; set; }
    }
}
