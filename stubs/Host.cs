// Stand-in for the Android device that runs the app (not Android's code): one UI loop, the
// activity stack, permissions, the app's resources, toasts and dialogs, the Wi-Fi radio and the
// panel. The runner and the tests drive it through the user's actions below.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.Net.Wifi;
using Android.Text;
using Android.Views;
using Android.Widget;

namespace Stubs
{
    /// <summary>The app-details screen of the system settings, opened for a result.</summary>
    public class SystemScreen
    {
        public Activity Caller;
        public int RequestCode;
    }

    public class Host : IDisposable
    {
        public static Host Current;
        public static readonly XNamespace A = "http://schemas.android.com/apk/res/android";

        public readonly string AppDir, DataDir, Package;
        public readonly TextWriter Out;
        public readonly List<object> Stack = new List<object>();
        public readonly List<AlertDialog> Dialogs = new List<AlertDialog>();
        public readonly HashSet<string> Declared, Granted;
        public readonly WifiManager Wifi = new WifiManager();
        public readonly ConnectivityManager Connectivity = new ConnectivityManager();
        public readonly System.Net.IPAddress PanelAddress;
        public (Activity Activity, string[] Permissions, int Code)? PermissionRequest;

        public readonly Type Launcher;
        readonly Type resource;
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread ui;
        readonly List<(BroadcastReceiver Receiver, IntentFilter Filter)> receivers = new List<(BroadcastReceiver, IntentFilter)>();

        /// <summary>Installs the app whose MainLauncher is in appAssembly; panelAddress is where the
        /// Wi-Fi networks' DHCP server, the panel, answers.</summary>
        public Host(Assembly appAssembly, string dataDir, string panelAddress = "127.0.0.1", TextWriter output = null)
        {
            Current = this;
            Out = output ?? Console.Out;
            AppDir = Path.GetDirectoryName(new System.Uri(appAssembly.CodeBase).LocalPath);
            DataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(DataDir);
            var manifest = XElement.Load(Path.Combine(AppDir, "Properties", "AndroidManifest.xml"));
            Package = (string)manifest.Attribute("package");
            Declared = new HashSet<string>(manifest.Elements("uses-permission").Select(e => (string)e.Attribute(A + "name")));
            Granted = new HashSet<string>(File.Exists(GrantedFile) ? File.ReadAllLines(GrantedFile) : new string[0]);
            Launcher = appAssembly.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            resource = appAssembly.GetType(Launcher.Namespace + ".Resource");
            PanelAddress = System.Net.IPAddress.Parse(panelAddress);
            System.Net.WebRequest.DefaultWebProxy = null;
            Application.Context = new Application();
            ui = new Thread(Loop) { IsBackground = true, Name = "UI" };
            ui.Start();
        }

        string GrantedFile => Path.Combine(DataDir, "permissions");

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new UiContext(this));
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try { action(); }
                catch (Exception e) { Print("FATAL EXCEPTION on the UI thread: " + e); }
            }
        }

        class UiContext : SynchronizationContext
        {
            readonly Host host;
            public UiContext(Host host) { this.host = host; }
            public override void Post(SendOrPostCallback d, object state) => host.Post(() => d(state));
        }

        public bool OnUiThread => Thread.CurrentThread == ui;

        public void Post(Action action) => queue.Add(action);

        /// <summary>Runs the action on the UI loop and waits for it, as a user's touch does.</summary>
        public void Send(Action action)
        {
            if (OnUiThread) { action(); return; }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null) throw error;
        }

        public T Get<T>(Func<T> read)
        {
            T value = default(T);
            Send(() => value = read());
            return value;
        }

        public void Print(string line)
        {
            lock (Out) Out.WriteLine(line.Replace("\r", ""));
        }

        /// <summary>Stops the app, as Android does when it kills it.</summary>
        public void Dispose()
        {
            Send(() => Top?.Stop());
            queue.CompleteAdding();
            Current = null;
        }

        // ---- the app's resources ----

        public string Name(string kind, int id) =>
            resource.GetNestedType(kind)?.GetFields().FirstOrDefault(f => (int)f.GetValue(null) == id)?.Name
            ?? throw new Android.Content.Res.Resources.NotFoundException("Resource ID #0x" + id.ToString("x"));

        public int Id(string kind, string name) =>
            (int)(resource.GetNestedType(kind).GetField(name) ?? throw new Android.Content.Res.Resources.NotFoundException(kind + " " + name)).GetValue(null);

        public string Value(string kind, string name) =>
            Directory.GetFiles(Path.Combine(AppDir, "Resources", "values"), "*.xml").SelectMany(f => XElement.Load(f).Elements(kind))
                .FirstOrDefault(e => (string)e.Attribute("name") == name)?.Value
            ?? throw new Android.Content.Res.Resources.NotFoundException(kind + " " + name);

        /// <summary>The id of @+id/name or @id/name.</summary>
        public int IdOf(string reference) => Id("Id", reference.Substring(reference.IndexOf('/') + 1));

        /// <summary>A literal, or the value of @string/name.</summary>
        public string Text(string raw) => raw != null && raw.StartsWith("@string/") ? Value("string", raw.Substring(8)) : raw;

        public XElement ResourceFile(string folder, string kind, int id) =>
            XElement.Load(Path.Combine(AppDir, "Resources", folder, Name(kind, id) + ".xml"));

        public View Inflate(Context context, XElement e)
        {
            var type = typeof(View).Assembly.GetType("Android.Widget." + e.Name.LocalName) ?? typeof(View).Assembly.GetType("Android.Views." + e.Name.LocalName);
            var view = (View)Activator.CreateInstance(type, context);
            string id = (string)e.Attribute(A + "id"), visibility = (string)e.Attribute(A + "visibility");
            if (id != null) view.Id = IdOf(id);
            if (view is TextView text)
            {
                text.Text = Text((string)e.Attribute(A + "text")) ?? "";
                // Only id, text, a textPassword inputType, enabled, visibility and child elements
                // are read; Android applies every layout attribute.
                if ((string)e.Attribute(A + "inputType") == "textPassword") text.InputType = InputTypes.ClassText | InputTypes.TextVariationPassword;
            }
            view.Enabled = (string)e.Attribute(A + "enabled") != "false";
            if (visibility != null) view.Visibility = visibility == "gone" ? ViewStates.Gone : visibility == "invisible" ? ViewStates.Invisible : ViewStates.Visible;
            foreach (var child in e.Elements()) ((ViewGroup)view).AddView(Inflate(context, child));
            return view;
        }

        // ---- activities ----

        public Activity Top => Stack.LastOrDefault() as Activity;

        public void Start() => Send(() => Open(new Intent(Application.Context, Launcher)));

        public void Open(Intent intent)
        {
            var below = Top;
            var activity = (Activity)Activator.CreateInstance(intent.Component);
            activity.Intent = intent;
            activity.Title = intent.Component.GetCustomAttribute<ActivityAttribute>()?.Label;
            Stack.Add(activity);
            // The activity below gets OnPause and OnStop before the new activity's OnCreate;
            // Android pauses it first but stops it only after the new one is shown.
            below?.Stop();
            activity.Create();
            Print("screen: " + activity.Title);
        }

        public void OpenSystemScreen(Activity caller, Intent intent, int requestCode)
        {
            if (Top == caller) caller.Stop();
            Stack.Add(new SystemScreen { Caller = caller, RequestCode = requestCode });
            Print("screen: app details of " + Package + " (allow or deny sets its permissions; back returns)");
        }

        public void Close(object screen)
        {
            if (!Stack.Contains(screen)) return;
            bool wasTop = Stack.Last() == screen;
            if (screen is Activity activity && wasTop) activity.Stop();
            Stack.Remove(screen);
            if (screen is SystemScreen system) system.Caller.Results.Add(system.RequestCode);
            // When the top screen closes, the one below gets only OnRestart and its queued
            // results; Android also calls its onStart and onResume.
            if (Stack.Count == 0) Print("the app is closed");
            else if (wasTop) { Print("screen: " + (Top?.Title ?? "app details")); Top?.Restart(); }
        }

        // ---- permissions ----

        public void RequestPermissions(Activity activity, string[] permissions, int code)
        {
            PermissionRequest = (activity, permissions, code);
            Print("permission request: " + string.Join(", ", permissions.Select(p => p.Substring(p.LastIndexOf('.') + 1))) + " (allow or deny)");
        }

        public bool LocationGranted => Granted.Contains(Android.Manifest.Permission.AccessCoarseLocation) || Granted.Contains(Android.Manifest.Permission.AccessFineLocation);

        /// <summary>The user's allow or deny: on the permission request, or on the app-details screen.</summary>
        public void Answer(bool allow) => Send(() =>
        {
            if (Stack.LastOrDefault() is SystemScreen)
            {
                // Allow grants every declared permission at once and deny revokes all of them,
                // while Android's app-details screen switches each permission on its own.
                if (allow) Granted.UnionWith(Declared); else Granted.Clear();
                File.WriteAllLines(GrantedFile, Granted);
                Print(allow ? "all permissions allowed" : "all permissions denied");
                return;
            }
            var request = PermissionRequest ?? throw new InvalidOperationException("no permission request is open");
            PermissionRequest = null;
            var results = request.Permissions.Select(p => allow && Declared.Contains(p) ? Permission.Granted : Permission.Denied).ToArray();
            for (int i = 0; i < results.Length; i++)
                if (results[i] == Permission.Granted) Granted.Add(request.Permissions[i]);
            File.WriteAllLines(GrantedFile, Granted);
            request.Activity.OnRequestPermissionsResult(request.Code, request.Permissions, results);
        });

        // ---- broadcasts ----

        public void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (receivers) receivers.Add((receiver, filter));
        }

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (receivers) receivers.RemoveAll(r => r.Receiver == receiver);
        }

        public int ReceiverCount
        {
            get { lock (receivers) return receivers.Count; }
        }

        /// <summary>Delivers the broadcast to the receivers registered for it, on the UI loop.</summary>
        public void Broadcast(string action) => Post(() =>
        {
            List<BroadcastReceiver> targets;
            lock (receivers) targets = receivers.Where(r => r.Filter.Action == action).Select(r => r.Receiver).ToList();
            foreach (var receiver in targets) receiver.OnReceive(Application.Context, new Intent(action));
        });

        // ---- the user's actions ----

        /// <summary>The views that show prints, in its order; plain Views (separator lines) are left out.</summary>
        IEnumerable<(View View, int Depth)> Printable =>
            Top?.Content?.Tree().Where(t => t.View.GetType() != typeof(View)) ?? Enumerable.Empty<(View, int)>();

        IEnumerable<View> Views => Printable.Select(p => p.View);

        /// <summary>A view by its id name, its text, or #N from the last show.</summary>
        public View Find(string name) =>
            (name.StartsWith("#") ? Views.ElementAtOrDefault(int.Parse(name.Substring(1)) - 1) : null)
            ?? Views.FirstOrDefault(v => v.Id != 0 && Name("Id", v.Id) == name)
            ?? Views.FirstOrDefault(v => (v as TextView)?.Text == name)
            ?? throw new ArgumentException("no view " + name + " on this screen");

        T Enabled<T>(string name) where T : View
        {
            var view = Find(name) as T ?? throw new ArgumentException(name + " is not a " + typeof(T).Name);
            if (!view.Enabled || view.Visibility != ViewStates.Visible) throw new InvalidOperationException(name + " is disabled or hidden");
            return view;
        }

        public void Tap(string name) => Send(() => { Enabled<View>(name).PerformClick(); });

        public void Type(string name, string text) => Send(() => Enabled<EditText>(name).Text = text);

        public void Check(string name) => Send(() => { var box = Enabled<CompoundButton>(name); box.Checked = !box.Checked; });

        public void Pick(string name, string text) => Send(() =>
        {
            var field = Enabled<AutoCompleteTextView>(name);
            int position = field.Adapter.Items.IndexOf(text);
            if (position < 0) throw new ArgumentException(text + " is not suggested");
            field.Text = text;
            field.OnItemClick(position);
        });

        public void Menu(string name) => Send(() =>
        {
            var items = Top?.Menu?.Items ?? new List<Android.Views.MenuItem>();
            if (string.IsNullOrEmpty(name)) { Print("menu: " + string.Join(", ", items.Select(i => Name("Id", i.ItemId) + " \"" + i.Title + "\""))); return; }
            var item = items.FirstOrDefault(i => Name("Id", i.ItemId) == name || i.Title == name) ?? throw new ArgumentException("no menu item " + name);
            Top.OnOptionsItemSelected(item);
        });

        public void Up() => Send(() =>
        {
            if (Top?.ActionBar.HomeAsUp != true) throw new InvalidOperationException("this screen has no Up button");
            Top.OnOptionsItemSelected(new Android.Views.MenuItem(Android.Resource.Id.Home, "Up"));
        });

        public void Back() => Send(() =>
        {
            if (Dialogs.Count > 0 && Dialogs.Last().Cancelable) Dialogs.Last().Dismiss();
            else if (Dialogs.Count > 0) Print("the dialog can't be cancelled: ok closes it");
            else if (Top != null) Top.Finish();
            else if (Stack.Count > 0) Close(Stack.Last());
        });

        public void Ok() => Send(() =>
        {
            var dialog = Dialogs.LastOrDefault() ?? throw new InvalidOperationException("no dialog is open");
            dialog.Press();
        });

        /// <summary>Access points in the air, each SSID:MHz.</summary>
        public void Air(params string[] accessPoints) => Send(() =>
            Wifi.SetAir(accessPoints.Select(a => new ScanResult { Ssid = a.Substring(0, a.LastIndexOf(':')), Frequency = int.Parse(a.Substring(a.LastIndexOf(':') + 1)) })));

        public void WifiOn(bool on) => Send(() => Wifi.SetWifiEnabled(on));

        public void Show() => Send(() =>
        {
            if (Stack.Count == 0) { Print("the app is closed"); return; }
            if (Top == null) { Print("== app details of " + Package + ": " + (Granted.Count == 0 ? "no permission" : string.Join(", ", Granted))); return; }
            Print("== " + Top.Title);
            int n = 0;
            foreach (var (view, depth) in Printable)
                Print(new string(' ', 2 * depth) + "#" + ++n + " " + Describe(view));
            foreach (var dialog in Dialogs) Print("dialog: " + dialog.Title + ": " + dialog.Message + " [ok]");
            if (PermissionRequest != null) Print("permission request open (allow or deny)");
        });

        string Describe(View view)
        {
            var line = (view.Id != 0 ? Name("Id", view.Id) + " " : "") + view.GetType().Name;
            if (view is ImageView image) line += " " + image.Image;
            if (view is TextView text) line += " \"" + (text.PasswordHidden ? new string('*', text.Text.Length) : text.Text) + "\"";
            if (view is CompoundButton box) line += box.Checked ? " [on]" : " [off]";
            if (view is AutoCompleteTextView field && field.Adapter != null) line += " suggests: " + string.Join(", ", field.Adapter.Items);
            if (!view.Enabled) line += " [disabled]";
            if (view.Visibility != ViewStates.Visible) line += " [" + view.Visibility.ToString().ToLower() + "]";
            return line;
        }
    }
}
