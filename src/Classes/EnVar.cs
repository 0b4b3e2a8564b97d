/*
 * Holds app-wide static settings and one shared toast notifier, placed bottom-right on the primary
 * screen, with each toast lasting three seconds and at most five shown.
 */
using System;

namespace VelsaNor.Classes
{
    public static class EnVar
    {
        public static string AppVersion = "-";
        public static string AppWorkingPath = "";
        public static bool ShowNotification = true;
        public static ToastNotifications.Notifier toastNotifier = new ToastNotifications.Notifier(cfg =>
                { cfg.PositionProvider = new ToastNotifications.Position.PrimaryScreenPositionProvider(
                    ToastNotifications.Position.Corner.BottomRight, 10, 35);
                    cfg.LifetimeSupervisor = new ToastNotifications.Lifetime.TimeAndCountBasedLifetimeSupervisor(TimeSpan.FromSeconds(3),
                    ToastNotifications.Lifetime.MaximumNotificationCount.FromCount(5));
                    // This is evaluated when EnVar is first used, so that first use must come
                    // after the WPF Application exists.
                    cfg.Dispatcher = System.Windows.Application.Current.Dispatcher; });
    }
}
