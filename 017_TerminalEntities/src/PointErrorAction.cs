/*
 * Lists three error actions numbered from 1, so the zero default matches no member.
 */
namespace Terminal.Entities
{
    public enum PointErrorAction
    {
        Nothing = 1,
        StopService = 2,
        Shutdown = 3
    }
}
