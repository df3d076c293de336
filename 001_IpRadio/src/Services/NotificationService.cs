/*
 * Declares posting a titled notification message and clearing notifications.
 */
namespace IpRadio.Services
{
    public interface INotificationService
    {
        void Notification(string title, string message);
        void Clear();
    }
}
