/*
 * Declares a proximity sensor service with initialization and a settable enabled flag.
 */
namespace IpRadio.Services
{
    public interface IProximitySensorService
    {
        void Initialize();
        bool Enabled { get; set; }
    }
}
