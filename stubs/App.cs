// Stand-in for Android.App, Android.Content, Android.Preferences and Android.Provider (not
// Android's code): activities run on the host's UI loop and stack; resources, preferences and
// system services come from the host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Stubs;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string AccessWifiState = "android.permission.ACCESS_WIFI_STATE";
            public const string ChangeWifiState = "android.permission.CHANGE_WIFI_STATE";
            public const string LocationHardware = "android.permission.LOCATION_HARDWARE";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }

    /// <summary>The platform's own resources.</summary>
    public static class Resource
    {
        public static class Id { public const int Home = 16908332; }
        public static class Layout { public const int SimpleSpinnerItem = 17367048; }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public string Icon { get; set; }
    }

    public enum Result { Canceled = 0, Ok = -1 }

    public class Application : Context
    {
        public static Context Context { get; internal set; }
    }

    public class ActionBar
    {
        internal bool HomeAsUp;
        /// <summary>
        /// Ignores the drawable; Android's ActionBar uses it as the bar's background.
        /// </summary>
        public void SetBackgroundDrawable(Drawable drawable) { }
        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) => HomeAsUp = showHomeAsUp;
    }

    public class Activity : Context
    {
        internal View Content;
        internal Android.Views.Menu Menu;
        internal readonly List<int> Results = new List<int>();

        public Intent Intent { get; set; }
        public string Title { get; set; }
        public ActionBar ActionBar { get; } = new ActionBar();
        public Window Window { get; } = new Window();
        public MenuInflater MenuInflater { get; } = new MenuInflater();
        public Application Application => (Application)Android.App.Application.Context;

        public void SetContentView(int layoutResID) => Content = Host.Current.Inflate(this, Host.Current.ResourceFile("layout", "Layout", layoutResID));
        public void SetTitle(int titleId) => Title = GetString(titleId);
        public View FindViewById(int id) => Content?.Tree().Select(t => t.View).FirstOrDefault(v => v.Id == id);
        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        public void RunOnUiThread(Action action)
        {
            if (Host.Current.OnUiThread) action(); else Host.Current.Post(action);
        }

        public void StartActivity(Intent intent) => Host.Current.Post(() => Host.Current.Open(intent));
        /// <summary>
        /// Opens the app-details screen whatever the intent names, unlike Android, which starts the
        /// activity the intent resolves to.
        /// </summary>
        public void StartActivityForResult(Intent intent, int requestCode) => Host.Current.Post(() => Host.Current.OpenSystemScreen(this, intent, requestCode));
        public void Finish() => Host.Current.Post(() => Host.Current.Close(this));
        public void FinishAndRemoveTask() => Finish();
        public void RequestPermissions(string[] permissions, int requestCode) => Host.Current.RequestPermissions(this, permissions, requestCode);

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnRestart() { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }
        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;

        internal void Create()
        {
            // The bundle is always null here, whereas Android passes the saved state when it
            // recreates an activity.
            OnCreate(null);
            OnCreateOptionsMenu(Menu = new Android.Views.Menu());
        }

        internal void Stop()
        {
            OnPause();
            OnStop();
        }

        /// <summary>Back on top: OnRestart, then the results of the screens it opened.</summary>
        internal void Restart()
        {
            OnRestart();
            var results = Results.ToList();
            Results.Clear();
            foreach (var code in results) OnActivityResult(code, Result.Canceled, null);
        }
    }

    /// <summary>Printed when shown; open until its button is pressed.</summary>
    public class AlertDialog
    {
        internal string Title, Message;
        internal bool Cancelable = true;
        EventHandler<DialogClickEventArgs> positive;

        public void Show()
        {
            Host.Current.Dialogs.Add(this);
            Host.Current.Print("dialog: " + Title + ": " + Message + " [ok]");
        }

        public void Dismiss() => Host.Current.Dialogs.Remove(this);

        internal void Press()
        {
            positive?.Invoke(this, new DialogClickEventArgs());
            Dismiss();
        }

        public class Builder
        {
            readonly AlertDialog dialog = new AlertDialog();
            public Builder(Context context) { }
            public Builder SetTitle(string title) { dialog.Title = title; return this; }
            public Builder SetMessage(string message) { dialog.Message = message; return this; }
            public Builder SetCancelable(bool cancelable) { dialog.Cancelable = cancelable; return this; }
            /// <summary>
            /// The button text is dropped; Android shows it as the positive button's label.
            /// </summary>
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { dialog.positive = handler; return this; }
            public AlertDialog Create() => dialog;
        }
    }
}

namespace Android.Content
{
    public class Context
    {
        public const string WifiService = "wifi", ConnectivityService = "connectivity", InputMethodService = "input_method";

        public Context ApplicationContext => Android.App.Application.Context;
        public AssetManager Assets { get; } = new AssetManager();
        public Resources Resources { get; } = new Resources();
        public string PackageName => Host.Current.Package;
        public Java.IO.File FilesDir => new Java.IO.File(Host.Current.DataDir);

        public object GetSystemService(string name) =>
            name == WifiService ? Host.Current.Wifi : name == ConnectivityService ? Host.Current.Connectivity : name == InputMethodService ? new InputMethodManager() : (object)null;

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            Host.Current.RegisterReceiver(receiver, filter);
            // Always returns null; Android returns the intent of a matching sticky broadcast when
            // there is one.
            return null;
        }

        public void UnregisterReceiver(BroadcastReceiver receiver) => Host.Current.UnregisterReceiver(receiver);
        public string GetString(int resId) => Host.Current.Value("string", Host.Current.Name("String", resId));

        /// <summary>The colour as ARGB, from #RRGGBB or #AARRGGBB.</summary>
        public int GetColor(int id)
        {
            var hex = Host.Current.Value("color", Host.Current.Name("Color", id)).TrimStart('#');
            return unchecked((int)Convert.ToUInt32(hex.Length == 6 ? "FF" + hex : hex, 16));
        }

        public Permission CheckSelfPermission(string permission) => Host.Current.Granted.Contains(permission) ? Permission.Granted : Permission.Denied;
    }

    public class Intent
    {
        readonly Dictionary<string, string> extras = new Dictionary<string, string>();
        public Type Component { get; }
        public string Action { get; }

        public Intent(string action) { Action = action; }
        public Intent(Context packageContext, Type type) { Component = type; }
        /// <summary>
        /// The uri is dropped, so the intent carries no data, unlike Android's, which sets it as
        /// the intent's data.
        /// </summary>
        public Intent(string action, Android.Net.Uri uri) { Action = action; }

        public Intent PutExtra(string name, string value)
        {
            extras[name] = value;
            return this;
        }

        public string GetStringExtra(string name) => extras.TryGetValue(name, out var value) ? value : null;
    }

    public class IntentFilter
    {
        public IntentFilter(string action) { Action = action; }
        public string Action { get; }
    }

    public abstract class BroadcastReceiver
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class DialogClickEventArgs : EventArgs { }

    public interface ISharedPreferences
    {
        int GetInt(string key, int defValue);
        bool GetBoolean(string key, bool defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        void Apply();
    }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }
}

namespace Android.Content.Res
{
    public class AssetManager { }

    public class Resources
    {
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();

        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message) { }
        }
    }
}

namespace Android.Preferences
{
    public static class PreferenceManager
    {
        /// <summary>
        /// Each call builds a new object that reads the file again; Android keeps one shared
        /// instance per name, stored as XML.
        /// </summary>
        public static ISharedPreferences GetDefaultSharedPreferences(Context context) =>
            new Preferences(Path.Combine(Host.Current.DataDir, context.PackageName + "_preferences"));
    }

    /// <summary>Preferences kept in a file of key=value lines; an editor writes its changes on Apply.</summary>
    class Preferences : ISharedPreferences, ISharedPreferencesEditor
    {
        readonly string file;
        readonly Dictionary<string, string> changes = new Dictionary<string, string>();

        public Preferences(string file) { this.file = file; }

        Dictionary<string, string> Load() =>
            File.Exists(file) ? File.ReadAllLines(file).Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]) : new Dictionary<string, string>();

        public int GetInt(string key, int defValue) => Load().TryGetValue(key, out var value) ? int.Parse(value) : defValue;
        public bool GetBoolean(string key, bool defValue) => Load().TryGetValue(key, out var value) ? bool.Parse(value) : defValue;
        public ISharedPreferencesEditor Edit() => new Preferences(file);

        public ISharedPreferencesEditor PutInt(string key, int value)
        {
            changes[key] = value.ToString();
            return this;
        }

        public ISharedPreferencesEditor PutBoolean(string key, bool value)
        {
            changes[key] = value.ToString();
            return this;
        }

        /// <summary>
        /// Writes the file before returning, whereas Android's Apply commits in memory at once and
        /// writes to disk in the background.
        /// </summary>
        public void Apply()
        {
            var all = Load();
            foreach (var change in changes) all[change.Key] = change.Value;
            File.WriteAllLines(file, all.Select(p => p.Key + "=" + p.Value));
        }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionApplicationDetailsSettings = "android.settings.APPLICATION_DETAILS_SETTINGS";
    }

    /// <summary>Imported by the app, nothing in it used.</summary>
    public static class Telephony { }
}
