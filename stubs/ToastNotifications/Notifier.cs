// Stand-in for the ToastNotifications package, which is not served here. It holds only what
// EnVar and SyncHelper use: a Notifier whose configuration places toasts in a corner of the
// primary screen's work area, closes each when its lifetime ends and keeps at most a given count
// open. The constructor only keeps the configuration action, so building a Notifier loads no WPF
// type; the action runs on the first toast.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ToastNotifications
{
    public class NotifierConfiguration
    {
        public Position.PrimaryScreenPositionProvider PositionProvider { get; set; }
        public Lifetime.TimeAndCountBasedLifetimeSupervisor LifetimeSupervisor { get; set; }
        public Dispatcher Dispatcher { get; set; }
    }

    public class Notifier
    {
        private readonly Action<NotifierConfiguration> configure;
        private NotifierConfiguration configuration;

        /// <summary>
        /// The toasts on screen, oldest first. They are kept out of Notifier's own fields, so
        /// that building a Notifier loads no WPF type.
        /// </summary>
        private static class Toasts
        {
            public static readonly List<Window> Open = new List<Window>();
        }

        public Notifier(Action<NotifierConfiguration> configure)
        {
            this.configure = configure;
        }

        internal void Show(string message, Color color)
        {
            if (configuration == null)
            {
                configuration = new NotifierConfiguration();
                configure(configuration);
            }
            var cfg = configuration;
            cfg.Dispatcher.BeginInvoke(new Action(() =>
            {
                var open = Toasts.Open;
                var toast = new Window
                {
                    WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, Topmost = true,
                    ShowInTaskbar = false, ShowActivated = false, SizeToContent = SizeToContent.WidthAndHeight,
                    Background = new SolidColorBrush(color),
                    Content = new TextBlock { Text = message, Foreground = Brushes.White, Margin = new Thickness(12), MaxWidth = 320, TextWrapping = TextWrapping.Wrap }
                };
                toast.Closed += (s, e) => { open.Remove(toast); Arrange(cfg); };
                // The oldest toasts close first once the count would pass the maximum.
                while (open.Count >= cfg.LifetimeSupervisor.MaximumCount.Count && open.Count > 0)
                {
                    var oldest = open[0];
                    open.RemoveAt(0);
                    oldest.Close();
                }
                open.Add(toast);
                toast.Show();
                Arrange(cfg);
                var timer = new DispatcherTimer { Interval = cfg.LifetimeSupervisor.Lifetime };
                timer.Tick += (s, e) => { timer.Stop(); if (open.Contains(toast)) toast.Close(); };
                timer.Start();
            }));
        }

        /// <summary>
        /// The newest toast sits at the corner, offset from the work area's edges; older ones stack
        /// above it.
        /// </summary>
        private void Arrange(NotifierConfiguration cfg)
        {
            var open = Toasts.Open;
            var area = SystemParameters.WorkArea;
            double bottom = area.Bottom - cfg.PositionProvider.OffsetY;
            for (int i = open.Count - 1; i >= 0; i--)
            {
                bottom -= open[i].ActualHeight;
                open[i].Left = area.Right - cfg.PositionProvider.OffsetX - open[i].ActualWidth;
                open[i].Top = bottom;
            }
        }
    }
}

namespace ToastNotifications.Position
{
    public enum Corner { BottomRight }

    public class PrimaryScreenPositionProvider
    {
        public PrimaryScreenPositionProvider(Corner corner, double offsetX, double offsetY)
        {
            Corner = corner;
            OffsetX = offsetX;
            OffsetY = offsetY;
        }

        public Corner Corner { get; }
        public double OffsetX { get; }
        public double OffsetY { get; }
    }
}

namespace ToastNotifications.Lifetime
{
    public class MaximumNotificationCount
    {
        public int Count { get; private set; }

        public static MaximumNotificationCount FromCount(int count)
        {
            return new MaximumNotificationCount { Count = count };
        }
    }

    public class TimeAndCountBasedLifetimeSupervisor
    {
        public TimeAndCountBasedLifetimeSupervisor(TimeSpan lifetime, MaximumNotificationCount maximumCount)
        {
            Lifetime = lifetime;
            MaximumCount = maximumCount;
        }

        public TimeSpan Lifetime { get; }
        public MaximumNotificationCount MaximumCount { get; }
    }
}

namespace ToastNotifications.Messages
{
    public static class NotifierExtensions
    {
        public static void ShowSuccess(this Notifier notifier, string message)
        {
            notifier.Show(message, Color.FromRgb(0x2E, 0x7D, 0x32));
        }

        public static void ShowError(this Notifier notifier, string message)
        {
            notifier.Show(message, Color.FromRgb(0xC6, 0x28, 0x28));
        }
    }
}
