/*
 * Groups the alert, mail and news services behind one object. The three services are exposed as
 * properties for direct calls. Two events are forwarded so callers can listen for pushed alerts
 * and mails without holding the services themselves.
 */
using BriveTra.Core.Models.Notifications.Alerts;
using BriveTra.Core.Models.Notifications.Mails;
using BriveTra.Notifications.Alerts;
using BriveTra.Notifications.Mails;
using BriveTra.Notifications.News;

namespace BriveTra.Client.Facades
{
    /// <summary>
    /// Alerts, mails and news.
    /// </summary>
    public class NotificationFacade
    {
        public NotificationFacade(AlertService alertService, MailService mailService, NewsService newsService)
        {
            Alerts = alertService;
            Mails = mailService;
            News = newsService;
        }

        /// <summary>
        /// Getter-only and set once in the constructor, so the same service instances live as long
        /// as the facade.
        /// </summary>
        public AlertService Alerts { get; }
        public MailService Mails { get; }
        public NewsService News { get; }

        /// <summary>
        /// Adding a handler here attaches it directly to the alert service's event, which is raised
        /// from AlertService.OnAlertReceived.
        /// </summary>
        public event EventHandler<Alert>? AlertReceived
        {
            add => Alerts.AlertReceived += value;
            remove => Alerts.AlertReceived -= value;
        }

        public event EventHandler<Mail>? MailReceived
        {
            add => Mails.MailReceived += value;
            remove => Mails.MailReceived -= value;
        }
    }
}
