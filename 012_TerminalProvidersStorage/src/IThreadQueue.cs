/*
 * Queue accepting items of T, with start, stop and database check.
 */
namespace Terminal.Providers.Storage
{
    public interface IThreadQueue<in T>
    {
        void Enqueue(T item);

        void Stop();
        void Start();

        void VerifyDB();
    }
}
