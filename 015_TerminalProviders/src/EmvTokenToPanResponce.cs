/*
 * Response returning an item id together with a Pan string.
 */
namespace Terminal.Providers
{
    public class EmvTokenToPanResponce : BaseResponce
    {
        public int ItemId { get; set; }

        public string Pan { get; set; }
    }
}
