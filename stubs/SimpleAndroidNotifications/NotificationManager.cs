// Stand-in for Simple Android Notifications (Assets.SimpleAndroidNotifications): keeps the scheduled notifications in memory and logs them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.SimpleAndroidNotifications
{
    public enum NotificationIcon { Clock, Heart, Star }

    public static class NotificationManager
    {
        static readonly Dictionary<int, string> scheduled = new Dictionary<int, string>();

        /// <summary>
        /// smallIconColor is ignored here, while the plugin uses it to tint the small icon.
        /// </summary>
        public static int SendWithAppIcon(int id, TimeSpan delay, string title, string message, Color smallIconColor, NotificationIcon smallIcon)
        {
            scheduled[id] = title + ": " + message;
            Debug.Log("Notification " + id + " in " + delay + " (" + smallIcon + "): " + scheduled[id]);
            return id;
        }

        public static void CancelAll()
        {
            scheduled.Clear();
        }
    }
}
