/*
 * Drives the app's screens through a Host built from the app's assembly, against one Panel
 * listening on loopback, and checks what the screens, the database, the panel's stored settings
 * and the printed output show afterwards. Each test gets its own data directory and, through
 * Start, a new Host; the constructor empties the shared panel's settings first. User actions
 * (Answer, Tap, Type, Check, Pick, Menu, Up, Back) go through the host, and views are read on its
 * UI loop with host.Get. The app works asynchronously, so assertions wait with Until instead of
 * checking once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Android.Content;
using Android.Preferences;
using Android.Text;
using Android.Views;
using Android.Widget;
using DrasaNor;
using System.Data;
using Stubs;
using Xunit;

/// <summary>The app's jobs, driven through the host that the runner uses, against the panel stand-in.</summary>
public class AppTests : IDisposable
{
    /// <summary>
    /// Static, so one panel serves every test; xUnit creates a new AppTests for each test, and the
    /// constructor clears its Settings, so one test's stored values never reach the next.
    /// </summary>
    static readonly Panel panel = new Panel(IPAddress.Loopback);
    /// <summary>
    /// Each entry is SSID:frequency in MHz. 2437 and 2412 are 2.4 GHz and 5180 is 5 GHz; the Allow
    /// test expects only SAG0012 and SAV0042 to be listed, so Home and SAG0099 are left out.
    /// </summary>
    static readonly string[] air = { "Home:2437", "SAG0012:2437", "SAV0042:2412", "SAG0099:5180" };

    readonly StringWriter output = new StringWriter();
    /// <summary>
    /// A unique folder per test holds the app's database and preferences; Dispose deletes it.
    /// Calling Start twice in one test reuses it, so saved settings survive the restart.
    /// </summary>
    readonly string data = Path.Combine(Path.GetTempPath(), "drasanor-" + Guid.NewGuid());
    Host host;

    public AppTests() => panel.Settings.Clear();

    public void Dispose()
    {
        host?.Dispose();
        if (Directory.Exists(data)) Directory.Delete(data, true);
    }

    /// <summary>
    /// Any previous host is disposed first, so a second Start acts as an app restart over the same
    /// data. Grants are added before host.Start so the app sees them at launch.
    /// </summary>
    void Start(string panelAddress = "127.0.0.1", params string[] granted)
    {
        host?.Dispose();
        host = new Host(typeof(MainActivity).Assembly, data, panelAddress, output);
        host.Granted.UnionWith(granted);
        host.Air(air);
        host.Start();
    }

    string Output
    {
        get { lock (output) return output.ToString(); }
    }

    /// <summary>
    /// Checks the condition, then sleeps 50 ms, until it holds. Once the deadline (20 s by default)
    /// has passed, a still-false condition fails the test with "timed out".
    /// </summary>
    static void Until(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.Now < end, "timed out");
            Thread.Sleep(50);
        }
    }

    T View<T>(int id) where T : View => host.Get(() => host.Top.FindViewById<T>(id));
    string Text(int id) => host.Get(() => host.Top.FindViewById<TextView>(id).Text);
    bool On<T>() => host.Get(() => host.Top is T);

    /// <summary>
    /// Only TableRows with exactly three children count as devices, and child 1 holds the shown
    /// name; the no-panel hint is a RelativeLayout, which OfType&lt;TableRow&gt; skips.
    /// </summary>
    List<string> Devices() => host.Get(() =>
    {
        var table = host.Top.FindViewById<TableLayout>(Resource.Id.tl_wifi_objects);
        return Enumerable.Range(0, table.ChildCount).Select(table.GetChildAt).OfType<TableRow>()
            .Where(r => r.ChildCount == 3).Select(r => ((TextView)r.GetChildAt(1)).Text).ToList();
    });

    /// <summary>
    /// Starts the host only if no test did, and allows a pending permission request so scanning can
    /// list the device before it is tapped.
    /// </summary>
    void OpenDevice(string name)
    {
        if (host == null) Start();
        if (host.PermissionRequest != null) host.Answer(true);
        Until(() => Devices().Contains(name));
        host.Tap(name);
        Until(On<PatternActivity>);
    }

    /// <summary>
    /// The save button turning visible marks the end of the read; the unreachable-panel test shows
    /// this happens on failure too.
    /// </summary>
    void WaitForRead() => Until(() => View<Button>(Resource.Id.save).Visibility == ViewStates.Visible);

    /// <summary>Lets the failed read end, closes its dialog and goes Up.</summary>
    void Close()
    {
        WaitForRead();
        Until(() => host.Get(() => host.Dialogs.Count) == 1);
        host.Ok();
        host.Up();
        Until(On<MainActivity>);
    }

    /// <summary>
    /// Returns once any dialog is open, which is the save's result dialog.
    /// </summary>
    void Save()
    {
        host.Tap("save");
        Until(() => host.Get(() => host.Dialogs.Count) > 0);
    }

    /// <summary>Runs SQL on the app's own connection, as the app does, on the UI loop.</summary>
    long Sql(string sql, params object[] values) => host.Get(() =>
    {
        // The app's static connection may be closed here, so it is opened first. Values bind by
        // position as @0, @1, …; a statement that returns no row gives null from ExecuteScalar,
        // which becomes 0.
        if (MainActivity.conn.State == ConnectionState.Closed) MainActivity.conn.Open();
        using (var command = MainActivity.conn.CreateCommand())
        {
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@" + i, values[i]);
            return Convert.ToInt64(command.ExecuteScalar() ?? 0L);
        }
    });

    void SaveDevice(string name, string wifi, string password, string address, int port) =>
        Sql("INSERT INTO PCN ([Address], Port) VALUES (@0, @1); INSERT INTO Device (Name, IDPCN, WiFi, Password) VALUES (@2, last_insert_rowid(), @3, @4);", address, port, name, wifi, password);

    void SetPreferences(int port, bool saveLastValue) =>
        PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context).Edit().PutInt("Port", port).PutBoolean("SaveLastValue", saveLastValue).Apply();

    [Fact]
    public void Start_CreatesTheDatabase_AndShowsTheTitledMainScreen()
    {
        Start();
        // sqlite_master has one row per table, so 2 means both PCN and Device exist.
        Assert.Equal(2, Sql("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('PCN', 'Device')"));
        Assert.Equal("Горизонт Wi-Fi", host.Get(() => host.Top.Title));
        Assert.Contains(Android.Manifest.Permission.AccessFineLocation, host.PermissionRequest.Value.Permissions);
    }

    [Fact]
    public void RemoveNonPrintableCharacters_DropsControlCharacters_AndKeepsTheRest()
    {
        // Tab, CR, LF and U+0001 are dropped, while the space and № stay.
        Assert.Equal("ab c№", "a\tb\r\n c\u0001№".RemoveNonPrintableCharacters());
        Assert.Equal("", "".RemoveNonPrintableCharacters());
    }

    [Fact]
    public void Allow_ListsOnlyThePanelsOn24GHz()
    {
        Start();
        host.Answer(true);
        Until(() => Devices().Count > 0);
        Assert.Equal(new[] { "Гранит №0012", "Вектор-С №0042" }, Devices());
    }

    [Fact]
    public void Deny_OpensAppDetailsWithAToast_AndComingBackRetriesTheScan()
    {
        Start();
        host.Answer(false);
        Until(() => host.Get(() => host.Stack.Last() is SystemScreen));
        Assert.Contains("toast: Разрешите для приложения доступ к геоданным.", Output);
        host.Answer(true);
        while (host.Get(() => host.Top == null)) host.Back();
        Until(() => Devices().Count == 2);
        // A receiver count of 0 shows that the retried scan unregistered its receiver once it was
        // done.
        Until(() => host.ReceiverCount == 0);
    }

    [Fact]
    public void ADeniedStorage_WithLocationAllowedBefore_StillScans()
    {
        // Both location permissions are granted up front, so denying the remaining request still
        // lets the list fill, and no system screen opens.
        Start(granted: new[] { Android.Manifest.Permission.AccessCoarseLocation, Android.Manifest.Permission.AccessFineLocation });
        host.Answer(false);
        Until(() => Devices().Count == 2);
        Assert.DoesNotContain(host.Get(() => host.Stack), s => s is SystemScreen);
    }

    [Fact]
    public void List_ComesOnceWiFiIsSwitchedOn_RefreshesEvery5Seconds_AndShowsTheHintWithNoPanel()
    {
        Start();
        // The radio starts switched off. The list still reaches two entries, so the app has to
        // switch Wi-Fi on itself.
        host.WifiOn(false);
        host.Answer(true);
        Until(() => Devices().Count == 2);
        // SAG0012 leaves the air, so the next refresh must drop its row; with only Home left, the
        // table's first child becomes the hint layout.
        host.Air("Home:2437", "SAV0042:2412");
        Until(() => Devices().SequenceEqual(new[] { "Вектор-С №0042" }));
        host.Air("Home:2437");
        Until(() => host.Get(() => host.Top.FindViewById<TableLayout>(Resource.Id.tl_wifi_objects).GetChildAt(0) is RelativeLayout hint
            && ((TextView)hint.GetChildAt(0)).Text.StartsWith("Обнаружение прибора")));
    }

    [Fact]
    public void TappingAnArrow_OpensTheDeviceScreenWithItsSsid()
    {
        Start();
        host.Answer(true);
        Until(() => Devices().Count == 2);
        host.Tap("#6");
        Until(On<PatternActivity>);
        Assert.Equal("SAG0012", host.Get(() => host.Top.Intent.GetStringExtra("wifiName")));
        WaitForRead();
    }

    [Fact]
    public void Settings_StoreThePortAndSwitch_WithTheDefaultForABadPort()
    {
        Start();
        host.Menu("sectingsitem");
        Until(On<SettingsActivity>);
        Assert.Equal("5000", Text(Resource.Id.txtPort));
        // "abc" is not a number, so on reopening the port shows 5000 again while the switch keeps
        // its new state. The 7001 typed before Back survives the restart below.
        host.Type("txtPort", "abc");
        host.Check("chkSaveLastValues");
        host.Up();
        Until(On<MainActivity>);
        host.Menu("sectingsitem");
        Until(On<SettingsActivity>);
        Assert.Equal("5000", Text(Resource.Id.txtPort));
        Assert.True(View<Switch>(Resource.Id.chkSaveLastValues).Checked);
        host.Type("txtPort", "7001");
        host.Back();
        Until(On<MainActivity>);

        Start();
        host.Menu("sectingsitem");
        Until(On<SettingsActivity>);
        Assert.Equal("7001", Text(Resource.Id.txtPort));
    }

    [Fact]
    public void OpeningAPanel_ReadsItsForm_WithThePortFromSettings()
    {
        // The panel's values carry spaces and capitals. The form shows them trimmed, with the
        // address in lower case; the empty port takes 7001 from the preferences, and obj "x" shows
        // as 0.
        panel.Settings["SAG0012"] = new Dictionary<string, string> { ["ssid"] = " Home ", ["pwd"] = "pw", ["pcn"] = " Panel.Example.ORG", ["port"] = "", ["obj"] = "x" };
        Start();
        SetPreferences(7001, false);
        OpenDevice("Гранит №0012");
        WaitForRead();
        Assert.Equal(new[] { "Home", "pw", "panel.example.org", "7001", "0" },
            new[] { Resource.Id.WiFiNames, Resource.Id.WiFiPassword, Resource.Id.PCNAddress, Resource.Id.PCNPort, Resource.Id.PCNObject }.Select(Text));
        Assert.True(View<EditText>(Resource.Id.WiFiPassword).Enabled);
        // Reading the panel binds the process to the joined Wi-Fi network.
        Assert.Equal(host.Wifi.ConnectionInfo.NetworkId, host.Connectivity.BoundNetwork.NetId);
    }

    [Fact]
    public void AnUnreachablePanel_OrOneThatLeavesTheAir_ShowsTheErrorDialog_AndEnablesTheFields()
    {
        Start("127.0.0.2");
        OpenDevice("Гранит №0012");
        WaitForRead();
        Until(() => host.Get(() => host.Dialogs.Count) == 1);
        Assert.Contains("Не удалось загрузить настройки из прибора!", Output);
        Assert.True(View<EditText>(Resource.Id.PCNAddress).Enabled);
        host.Ok();
        host.Up();

        host.Tap("Гранит №0012");
        // Leaving only Home in the air disconnects the panel's network during the read. The wait
        // is 40 s because the failure comes only after the read gives up.
        host.Air("Home:2437");
        Until(() => host.Get(() => host.Dialogs.Count) == 1, 40);
        Assert.Equal(ViewStates.Visible, View<Button>(Resource.Id.save).Visibility);
    }

    [Fact]
    public void Save_ProgramsThePanel_InsertsTheRows_AndASecondSaveUpdatesThem()
    {
        OpenDevice("Гранит №0012");
        WaitForRead();
        host.Type("WiFiNames", "Home");
        host.Type("WiFiPassword", "secret");
        host.Type("PCNAddress", " Panel.Example.ORG ");
        host.Type("PCNObject", "17");
        Save();
        Assert.Contains("Количество попыток = 1", Output);
        // The panel stores the trimmed, lower-case address and, with the port left untouched, the
        // default 5000.
        Assert.Equal("Home|secret|panel.example.org|5000|17", string.Join("|", Panel.Fields.Select(f => panel.Settings["SAG0012"][f])));
        host.Ok();
        Until(On<MainActivity>);

        host.Tap("Гранит №0012");
        Until(On<PatternActivity>);
        WaitForRead();
        host.Type("WiFiPassword", "changed");
        // 70000 is above the highest TCP port (65535), so the panel keeps 5000. The counts below
        // show that the second save updated the first save's rows (PCN id 1) instead of adding new
        // ones.
        host.Type("PCNPort", "70000");
        Save();
        Assert.Equal("5000", panel.Settings["SAG0012"]["port"]);
        Assert.Equal(1, Sql("SELECT COUNT(*) FROM PCN WHERE [Address]='panel.example.org' AND Port=5000"));
        Assert.Equal(1, Sql("SELECT COUNT(*) FROM Device WHERE Name='SAG0012' AND WiFi='Home' AND Password='changed' AND IDPCN=1"));
        Assert.Equal(1, Sql("SELECT COUNT(*) FROM Device"));
    }

    [Fact]
    public void ASaveThePanelRefuses_ShowsCheckYourData()
    {
        OpenDevice("Вектор-С №0042");
        WaitForRead();
        // With an empty Wi-Fi name the panel refuses the save, and its stored SSID stays empty.
        host.Type("WiFiNames", "");
        Save();
        Assert.Contains("Ошибка сохранения настроек!", Output);
        Assert.Equal("", panel.Settings["SAV0042"]["ssid"]);
    }

    [Fact]
    public void PickingAWiFiName_FillsItsSavedPassword_OrClearsIt()
    {
        Start();
        SaveDevice("SAG0012", "Home", "secret", "pcn.example.org", 5000);
        OpenDevice("Гранит №0012");
        WaitForRead();
        // The suggestions are the SSIDs in the air except SAG0099. Home has a saved device, so
        // picking it fills that device's password; SAV0042 has none, so picking it clears the
        // field.
        Assert.Equal(new[] { "Home", "SAG0012", "SAV0042" }, View<AutoCompleteTextView>(Resource.Id.WiFiNames).Adapter.Items);
        host.Pick("WiFiNames", "Home");
        Assert.Equal("secret", Text(Resource.Id.WiFiPassword));
        host.Pick("WiFiNames", "SAV0042");
        Assert.Equal("", Text(Resource.Id.WiFiPassword));
    }

    [Fact]
    public void ShowPassword_SwitchesThePasswordField()
    {
        OpenDevice("Гранит №0012");
        host.Check("CheckPassword");
        Assert.Equal(InputTypes.ClassText | InputTypes.TextVariationVisiblePassword, View<EditText>(Resource.Id.WiFiPassword).InputType);
        host.Check("CheckPassword");
        Assert.Equal(InputTypes.ClassText | InputTypes.TextVariationPassword, View<EditText>(Resource.Id.WiFiPassword).InputType);
        WaitForRead();
    }

    [Fact]
    public void SaveLastValues_StartsFromThisPanelsValues_ElseTheLastSaved_OnlyWhenOn()
    {
        Start("127.0.0.2");
        SaveDevice("SAG0012", "Home", "secret", "pcn.example.org", 7002);
        SaveDevice("SAG0077", "Office", "other", "pcn2.example.org", 7003);
        var fields = new[] { Resource.Id.WiFiNames, Resource.Id.WiFiPassword, Resource.Id.PCNAddress, Resource.Id.PCNPort };
        OpenDevice("Гранит №0012");
        Assert.Equal(new[] { "", "", "", "" }, fields.Select(Text));
        Close();
        Until(On<MainActivity>);

        SetPreferences(5000, true);
        OpenDevice("Гранит №0012");
        Assert.Equal(new[] { "Home", "secret", "pcn.example.org", "7002" }, fields.Select(Text));
        Close();
        OpenDevice("Вектор-С №0042");
        // SAV0042 has no row of its own, so it starts from the last saved device, SAG0077.
        Assert.Equal(new[] { "Office", "other", "pcn2.example.org", "7003" }, fields.Select(Text));
        Close();
    }

    [Fact]
    public void Up_ClosesTheDeviceScreen_AndUnbindsTheNetwork()
    {
        OpenDevice("Гранит №0012");
        WaitForRead();
        Assert.NotNull(host.Connectivity.BoundNetwork);
        host.Up();
        Until(On<MainActivity>);
        // Going Up unbinds the process from the panel's network.
        Assert.Null(host.Connectivity.BoundNetwork);
    }
}
