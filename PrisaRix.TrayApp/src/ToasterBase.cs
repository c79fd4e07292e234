/*
 * Supplies the bindable properties every balloon shares and the close-then-act step their buttons
 * use. Each XAML balloon derives from it. The title defaults to the full product name, while the
 * icon and the message stay null until set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using H.NotifyIcon;

namespace PrisaRix.TrayApp
{
    /// <summary>
    /// Common part of the custom balloons: header image, title and message, bound in each XAML.
    /// </summary>
    public class ToasterBase : UserControl
    {
        /// <summary>
        /// Dependency properties, so the balloons' XAML can bind to them and a change shows at
        /// once.
        /// </summary>
        public static readonly DependencyProperty BalloonIconProperty = DependencyProperty.Register(nameof(BalloonIcon), typeof(string), typeof(ToasterBase));
        public static readonly DependencyProperty BalloonTitleProperty = DependencyProperty.Register(nameof(BalloonTitle), typeof(string), typeof(ToasterBase), new PropertyMetadata(Constants.AppNameFull));
        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(nameof(Message), typeof(string), typeof(ToasterBase));

        /// <summary>Pack URI of the header image.</summary>
        public string BalloonIcon
        {
            get
            {
                return (string)GetValue(BalloonIconProperty);
            }
            set
            {
                SetValue(BalloonIconProperty, value);
            }
        }

        public string BalloonTitle
        {
            get
            {
                return (string)GetValue(BalloonTitleProperty);
            }
            set
            {
                SetValue(BalloonTitleProperty, value);
            }
        }

        public string Message
        {
            get
            {
                return (string)GetValue(MessageProperty);
            }
            set
            {
                SetValue(MessageProperty, value);
            }
        }

        /// <summary>Closes the balloon, then runs the button's action.</summary>
        protected void CloseAnd(Action clicked)
        {
            // The balloon is closed through the taskbar icon that hosts it; outside one the lookup
            // gives null and only the action runs. Closing before the action keeps a balloon the
            // handler shows from being closed right afterwards.
            TaskbarIcon.GetParentTaskbarIcon(this)?.CloseBalloon();
            clicked?.Invoke();
        }
    }
}
