/*
 * Bundles a notification's subject and body with its send and notification kinds from Common.
 */
using Common;

namespace ObvoVo.Models
{
    public class NotificationDTO
    {
        public string Subject { get; set; }
        public string Notification { get; set; }
        public SendNotificationType SendNotificationType { get; set; }
        public NotificationType NotificationType { get; set; }
    }
}
