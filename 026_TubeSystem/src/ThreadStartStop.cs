/*
 * Delegates for work that produces a result and for receiving it.
 */
namespace TubeSystem
{
    public delegate T ThreadStartWithResult<T>();
    public delegate void ThreadStopWithResult<T>(T result);
}
