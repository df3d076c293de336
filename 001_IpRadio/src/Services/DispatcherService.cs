/*
 * Declares a dispatcher service with an Init and Stop pair.
 */
namespace IpRadio.Services
{
    public interface IDispatcherService
    {
        void Init();
        void Stop();
    }
}
