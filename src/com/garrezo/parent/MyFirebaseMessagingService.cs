using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.Core.App;
using Android.Runtime;
using Firebase.Messaging;
using System;
using Android.Widget;
using GarreZo;

namespace com.garrezo.parent
{
    [Service(Exported = false), IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    [Android.Runtime.Preserve(AllMembers = true)]
    public class MyFirebaseMessagingService : FirebaseMessagingService
    {
        public override void OnMessageReceived(RemoteMessage message)
        {
            base.OnMessageReceived(message);

            // Messages without a data payload produce no tray notification and are not passed to
            // the shared handler.
            if (message.Data != null && message.Data.Count > 0)
            {
                // Pick for system tray title/body, fall back gracefully
                var title = message.Data.ContainsKey("Title") ? message.Data["Title"] : "Notification";
                var body = message.Data.ContainsKey("Body") ? message.Data["Body"] : string.Empty;

                // 1. Show the system tray notification (so it appears even if the app is backgrounded)
                ShowNotification(title, body, message.Data);

                // 2. Fire the cross-platform event
                GarreZo.App.OnNotificationReceived(new System.Collections.Generic.Dictionary<string, string>(message.Data));
            }
        }

        void ShowNotification(string title, string body, System.Collections.Generic.IDictionary<string, string> data)
        {
            var intent = new Intent(this, typeof(GarreZo.MainActivity));
            // With ClearTop and SingleTop, an already running MainActivity receives the intent
            // through OnNewIntent instead of a new instance being created.
            intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
            
            foreach (var entry in data)
            {
                intent.PutExtra(entry.Key, entry.Value);
            }

            var pendingIntentFlags = PendingIntentFlags.UpdateCurrent;
            if (Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.M)
            {
                // The Immutable flag exists from API 23 and is required for apps targeting Android
                // 12 or later.
                pendingIntentFlags |= PendingIntentFlags.Immutable;
            }
            
            // A request code of its own gives each notification its own PendingIntent, so a tap
            // opens the app with that notification's data.
            var pendingIntent = PendingIntent.GetActivity(this, Random.Shared.Next(), intent, pendingIntentFlags);
            
            // For simplicity, we will manually initialize the channel here
            var channelId = PackageName + ".general";
            CreateNotificationChannel(channelId);

            var notificationBuilder = new NotificationCompat.Builder(this, channelId)
                .SetSmallIcon(Resource.Drawable.notification_icon)
                .SetContentTitle(title)
                .SetContentText(body)
                .SetAutoCancel(true)
                .SetPriority((int)NotificationPriority.High)
                .SetContentIntent(pendingIntent)
                .Build();

            var notificationManager = NotificationManagerCompat.From(this);
            // Use random ID to allow multiple notifications
            notificationManager.Notify(Random.Shared.Next(), notificationBuilder);
        }

        void CreateNotificationChannel(string channelId)
        {
            // Notification channels exist only from API 26. On older versions the builder's High
            // priority decides how the notification is shown.
            if (Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O)
            {
                var channel = new NotificationChannel(channelId, "General Notifications", NotificationImportance.High);
                var notificationManager = (NotificationManager)GetSystemService(NotificationService);
                // Creating a channel that already exists does not reset it, so calling this for
                // every message is harmless.
                notificationManager.CreateNotificationChannel(channel);
            }
        }

    }
}
