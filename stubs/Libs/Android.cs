// Stands for the Android API the app calls: settings, the application context, intents, services and the current activity.
using Android.App;
using Android.Content;

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionManageOverlayPermission = "android.settings.action.MANAGE_OVERLAY_PERMISSION";

        /// <summary>
        /// Always true in this stub; Android answers whether the app holds the permission to draw
        /// over other apps.
        /// </summary>
        public static bool CanDrawOverlays(Context context) => true;

        public static class Secure
        {
            public const string AndroidId = "android_id";

            /// <summary>This device's id, from PHONE_DEVICE_ID when that is set.</summary>
            public static string DeviceId { get; set; } =
                Environment.GetEnvironmentVariable("PHONE_DEVICE_ID") ?? "a1b2c3d4e5f60718";

            public static string GetString(ContentResolver resolver, string name)
            {
                // Names other than android_id give null in this stub, while Android looks any name
                // up in the secure settings.
                return name == AndroidId ? DeviceId : null;
            }
        }
    }
}

namespace Android.Net
{
    public class Uri
    {
        readonly string text;

        Uri(string text)
        {
            this.text = text;
        }

        public static Uri Parse(string uriString) => new Uri(uriString);

        public override string ToString() => text;
    }
}

namespace Android.OS
{
    public enum BuildVersionCodes
    {
        M = 23,
        N = 24,
        O = 26,
        P = 28,
        Q = 29,
        R = 30,
        S = 31,
        Tiramisu = 33,
        UpsideDownCake = 34,
        VanillaIceCream = 35,
        Baklava = 36
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Fixed at 36 here; Android reports the device's own API level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Baklava;
        }
    }

    public interface IBinder
    {
    }
}

namespace Android.Content
{
    public class ContentResolver
    {
    }

    public class Intent
    {
        public Intent(Context packageContext, Type type)
        {
            Component = type;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public string Action { get; }
        public Android.Net.Uri Data { get; }
        /// <summary>The class the intent names, for an explicit intent.</summary>
        public Type Component { get; }
    }

    /// <summary>
    /// The app's context; services started through any context run once each, keyed by their class.
    /// </summary>
    public class Context
    {
        static readonly Dictionary<Type, (Service Service, int StartId)> running = new Dictionary<Type, (Service, int)>();

        public ContentResolver ContentResolver { get; } = new ContentResolver();
        public string PackageName => AppInfo.Current.PackageName;

        public void StartForegroundService(Intent service)
        {
            (Service Service, int StartId) entry;
            lock (running)
            {
                bool created = !running.TryGetValue(service.Component, out entry);
                if (created)
                {
                    entry.Service = (Service)Activator.CreateInstance(service.Component);
                }
                entry.StartId++;
                running[service.Component] = entry;
                if (created)
                {
                    entry.Service.OnCreate();
                }
            }
            // Here OnCreate and OnStartCommand run on the caller's thread before this call
            // returns; Android delivers them later on the app's main thread.
            entry.Service.OnStartCommand(service, StartCommandFlags.None, entry.StartId);
        }

        public bool StopService(Intent service)
        {
            Service stopped;
            lock (running)
            {
                if (!running.Remove(service.Component, out var entry))
                {
                    return false;
                }
                stopped = entry.Service;
            }
            stopped.OnDestroy();
            return true;
        }
    }
}

namespace Android.App
{
    public static class Application
    {
        public static Context Context { get; } = new Context();
    }

    public enum StartCommandResult
    {
        StickyCompatibility = 0,
        Sticky = 1,
        NotSticky = 2,
        RedeliverIntent = 3
    }

    [Flags]
    public enum StartCommandFlags
    {
        None = 0,
        Redelivery = 1,
        Retry = 2
    }

    public abstract class Service : Context
    {
        public virtual void OnCreate()
        {
        }

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            return StartCommandResult.Sticky;
        }

        public virtual void OnDestroy()
        {
        }

        /// <summary>
        /// Abstract in Android, so each service must supply it; here it defaults to null.
        /// </summary>
        public virtual Android.OS.IBinder OnBind(Intent intent) => null;
    }

    /// <summary>
    /// The app's screen; starting an activity prints "[activity] <action> <data>".
    /// </summary>
    public class Activity : Context
    {
        public void StartActivity(Intent intent)
        {
            Console.WriteLine($"[activity] {intent.Action ?? intent.Component?.FullName} {intent.Data}".TrimEnd());
        }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class PlatformExtensions
    {
        static readonly Activity current = new Activity();

        extension(Platform)
        {
            public static Activity CurrentActivity => current;
        }
    }
}
