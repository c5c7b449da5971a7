/*
 * Shows nearby Wi-Fi access points whose SSID contains "SAG" or "SAV" and opens PatternActivity
 * for the one the user taps. OnCreate prepares a SQLite file with PCN and Device tables, then
 * RequestPermission either asks for missing permissions or goes straight to GetWifiNetworks.
 * GetWifiNetworks registers a fresh WifiReceiver, starts a scan and starts a 5-second repeating
 * timer whose ticks call it again while isSearch is clear. Scan results, filtered to the 2.4 GHz
 * band, are stored in the static WiFiNetworks and drawn on the UI thread by CreatePatternList,
 * which clears isSearch when done. OnStop halts the timer and OnRestart runs the permission check
 * again.
 */
using System;
using System.Collections.Generic;
using Android;
using Android.App;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using System.IO;
using Mono.Data.Sqlite;
using Android.Net.Wifi;
using System.Linq;
using Android.Graphics.Drawables;
using System.Timers;
using Android.Views;
using Android.Content;
using Android.Database;
using System.Data;
using AngleSharp;
using AngleSharp.Dom;
using Android.Net;

namespace DrasaNor
{
    [Activity(Label = "Горизонт Wi-Fi", MainLauncher = true, Icon = "@drawable/device")]
    public class MainActivity : Activity
    {
        /// <summary>
        /// Repeating timer that drives periodic rescans; its Elapsed handler runs on a thread-pool
        /// thread rather than the UI thread, which is why results reach the views through
        /// RunOnUiThread.
        /// </summary>
        System.Timers.Timer tmrSearch = new System.Timers.Timer();

        public MainActivity()
        {

        }

        /// <summary>
        /// Latest filtered scan result, replaced as a whole by WifiReceiver_OnScanCompleted and
        /// read by CreatePatternList and RemoveRowByTag.
        /// </summary>
        public static List<ScanResult> WiFiNetworks = new List<ScanResult>();

        /// <summary>
        /// Static so the nested WifiReceiver can read scan results without a reference to the
        /// activity; it is set in OnCreate.
        /// </summary>
        public static WifiManager wifi;

        /// <summary>
        /// Opened only to create the tables in OnCreate and closed again right after, so it stays
        /// in this field in the closed state.
        /// </summary>
        public static SqliteConnection conn = null;

        /// <summary>
        /// Receiver for the scan currently awaited; GetWifiNetworks replaces it on every call.
        /// </summary>
        private WifiReceiver wifiReceiver;

        /// <summary>
        /// Set by the timer tick and cleared at the end of CreatePatternList, or at once when
        /// Wi-Fi is off, so a tick that arrives while a scan is still pending does not start
        /// another one.
        /// </summary>
        private bool isSearch = false;

        /// <summary>
        /// Menu item that CreatePatternList re-enables after a rebuild, when it has been set.
        /// </summary>
        IMenuItem currentitem;

        /// <summary>
        /// Runs when the activity returns after being stopped, for example from the app settings
        /// screen; the permission check leads back to GetWifiNetworks, which restarts the timer
        /// that OnStop halted.
        /// </summary>
        protected override void OnRestart()
        {
            RequestPermission();

            base.OnRestart();
        }

        protected override void OnStop()
        {
            // Stops periodic scanning while the activity is not visible; a receiver still waiting
            // for a scan stays registered.
            tmrSearch.Stop();
            base.OnStop();
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Taken from the application context and stored in the static field that
            // GetWifiNetworks and WifiReceiver share.
            wifi = (Android.Net.Wifi.WifiManager)this.ApplicationContext.GetSystemService(Context.WifiService);

            tmrSearch.Elapsed += TmrSearch_Elapsed;

            var color = new Android.Graphics.Color(92, 104, 148);
            ActionBar.SetBackgroundDrawable(new ColorDrawable(color));

            SetTitle(Resource.String.program_name);

            // The database lives in the app's private files directory and is created empty only
            // when the file is absent, so stored data survives restarts.
            string dbFilePath = System.IO.Path.Combine(Application.FilesDir.ToString(), "granitwifi.db");
            try
            {
                if (!System.IO.File.Exists(dbFilePath))
                    SqliteConnection.CreateFile(dbFilePath);
            }
            catch (IOException ex)
            {
                string message = string.Format("The database failed to create - reason {0}", ex.Message);
                Toast.MakeText(this.ApplicationContext, message, ToastLength.Long).Show();
            }

            // A second existence check covers both a caught IOException and a CreateFile call that
            // returned without producing the file.
            if (!System.IO.File.Exists(dbFilePath))
            {
                string message = "The database failed to create";
                Toast.MakeText(this.ApplicationContext, message, ToastLength.Long).Show();

                FinishAndRemoveTask();
            }

            string conStr = string.Format("Data Source={0};Version=3;", dbFilePath);

            try
            {
                conn = new SqliteConnection(conStr);
                conn.Open();
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    // Both tables are created only if absent, so repeated launches keep stored
                    // rows; each Device row holds a PCN.ID in IDPCN.
                    cmd.CommandText = "CREATE TABLE IF NOT EXISTS PCN (ID INTEGER PRIMARY KEY AUTOINCREMENT, Port INTEGER DEFAULT 0, [Address] NVARCHAR(255) DEFAULT '')";
                    cmd.CommandType = CommandType.Text;
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE TABLE IF NOT EXISTS Device (ID INTEGER PRIMARY KEY AUTOINCREMENT, Name NVARCHAR(255) NOT NULL, IDPCN INTEGER NOT NULL, WiFi NVARCHAR(255) NOT NULL, Password NVARCHAR(255) NOT NULL, FOREIGN KEY(IDPCN) REFERENCES PCN(ID))";
                    cmd.CommandType = CommandType.Text;
                    cmd.ExecuteNonQuery();
                }
                conn.Close();
                // The layout is set and permissions requested only after the database step
                // succeeds; any exception there shows a toast and leaves the activity without its
                // list layout.
                SetContentView(Resource.Layout.Activity_Main);
                RequestPermission();
            }
            catch (Exception ex)
            {
                string message = string.Format("Failed to insert into the database - reason = {0}", ex.Message);
                Toast.MakeText(this.ApplicationContext, message, ToastLength.Long).Show();
            }

        }

        /// <summary>
        /// On API 23 and later, collects each listed permission not yet granted and asks for all of
        /// them in one request with code 1, answered in OnRequestPermissionsResult; with nothing
        /// missing, or below API 23 where permissions come with installation, it scans at once.
        /// Example: only fine location missing gives a one-element request.
        /// </summary>
        private void RequestPermission()
        {
            if ((int)Android.OS.Build.VERSION.SdkInt >= 23)
            {
                string[] permissions = new string[0];

                if (CheckSelfPermission(Manifest.Permission.AccessCoarseLocation) != Permission.Granted)
                {
                    // The array grows by one slot per missing permission, so its length equals the
                    // number still needed.
                    Array.Resize(ref permissions, permissions.Length + 1);
                    permissions[permissions.Length - 1] = Manifest.Permission.AccessCoarseLocation;
                }
                if (CheckSelfPermission(Manifest.Permission.AccessFineLocation) != Permission.Granted)
                {
                    Array.Resize(ref permissions, permissions.Length + 1);
                    permissions[permissions.Length - 1] = Manifest.Permission.AccessFineLocation;
                }
                if (CheckSelfPermission(Manifest.Permission.ChangeWifiState) != Permission.Granted)
                {
                    Array.Resize(ref permissions, permissions.Length + 1);
                    permissions[permissions.Length - 1] = Manifest.Permission.ChangeWifiState;
                }
                if (CheckSelfPermission(Manifest.Permission.AccessWifiState) != Permission.Granted)
                {
                    Array.Resize(ref permissions, permissions.Length + 1);
                    permissions[permissions.Length - 1] = Manifest.Permission.AccessWifiState;
                }
                if (CheckSelfPermission(Manifest.Permission.ReadExternalStorage) != Permission.Granted)
                {
                    Array.Resize(ref permissions, permissions.Length + 1);
                    permissions[permissions.Length - 1] = Manifest.Permission.ReadExternalStorage;
                }

                if (CheckSelfPermission(Manifest.Permission.WriteExternalStorage) != Permission.Granted)
                {
                    Array.Resize(ref permissions, permissions.Length + 1);
                    permissions[permissions.Length - 1] = Manifest.Permission.WriteExternalStorage;
                }

                if (permissions.Length != 0)
                {
                    RequestPermissions(permissions, 1);
                }
                else
                {
                    GetWifiNetworks();
                }
            }
            else
                GetWifiNetworks();
        }

        /// <summary>
        /// Code 1 is also used for the app details settings screen opened after a refusal;
        /// returning from it starts a new scan attempt without checking the permissions again.
        /// </summary>
        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            if (requestCode == 1)
            {
                GetWifiNetworks();
            }
            else
            {
                base.OnActivityResult(requestCode, resultCode, data);
            }
        }

        /// <summary>
        /// Handles the answer to request code 1 from RequestPermission; every other code goes to
        /// the base class.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            // The decision comes from the last location permission processed in array order; with
            // none in the request, location was granted before. ChangeWifiState and other entries
            // do not affect it.
            bool permissionGranted = CheckSelfPermission(Manifest.Permission.AccessFineLocation) == Permission.Granted;
            if (requestCode == 1)
            {
                // grantResults[i] answers permissions[i], so both arrays are walked with the same
                // index.
                for (int i = 0; i < permissions.Length; i++)
                {
                    switch (permissions[i])
                    {
                        case Android.Manifest.Permission.ChangeWifiState:
                            break;
                        case Android.Manifest.Permission.AccessCoarseLocation:
                            if (grantResults[i] == Permission.Granted)
                                permissionGranted = true;
                            else
                                permissionGranted = false;
                            break;
                        case Android.Manifest.Permission.AccessFineLocation:
                            if (grantResults[i] == Permission.Granted)
                                permissionGranted = true;
                            else
                            {
                                permissionGranted = false;
                                // A refused fine-location grant opens this app's system settings
                                // page so the user can allow location by hand.
                                Intent i1 = new
                                Intent(Android.Provider.Settings.ActionApplicationDetailsSettings, Android.Net.Uri.Parse("package:" + Android.App.Application.Context.PackageName));
                                StartActivityForResult(i1, requestCode);
                                Toast.MakeText(this.ApplicationContext, "Разрешите для приложения доступ к геоданным.", ToastLength.Long).Show();
                            }
                            break;
                        case Android.Manifest.Permission.LocationHardware:
                            if (grantResults[i] == Permission.Granted)
                                permissionGranted = true;
                            else
                                permissionGranted = false;
                            break;
                        default:
                            break;
                    }
                }

                // Example: coarse granted and fine refused gives false, because RequestPermission
                // puts fine location after coarse in the array.
                if (permissionGranted)
                {
                    GetWifiNetworks();
                }
                else
                {
                    Intent i = new
                        Intent(Android.Provider.Settings.ActionApplicationDetailsSettings, Android.Net.Uri.Parse("package:" + Android.App.Application.Context.PackageName));
                    StartActivityForResult(i, requestCode);
                    Toast.MakeText(this.ApplicationContext, "Разрешите для приложения доступ к геоданным.", ToastLength.Long).Show();
                }
            }
            else
                base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        /// <summary>
        /// Called from permission handling, OnActivityResult and each timer tick; it starts one
        /// scan and keeps the timer running, or reports that Wi-Fi is off.
        /// </summary>
        public void GetWifiNetworks()
        {
            // Wi-Fi is switched on programmatically only up to API 28. On newer versions the user
            // must enable it, and the else branch shows a hint. Wi-Fi that is still coming on is
            // scanned as on, so the timer starts and a later tick finds its results.
            if (!wifi.IsWifiEnabled && (int)Android.OS.Build.VERSION.SdkInt <= 28)
            {
                wifi.SetWifiEnabled(true);
            }

            if (wifi.WifiState == Android.Net.WifiState.Enabled || wifi.WifiState == Android.Net.WifiState.Enabling)
            {
                // A new receiver is registered before every scan. WifiReceiver_OnScanCompleted
                // unregisters it after the first result, and one still waiting from an earlier
                // call is unregistered here, so only one receiver is active at a time.
                try
                {
                    this.ApplicationContext.UnregisterReceiver(wifiReceiver);
                }
                catch
                {
                }
                wifiReceiver = new WifiReceiver();
                // ScanResultsAvailableAction is broadcast when the system has fresh scan results;
                // OnReceive turns it into an OnScanCompleted call.
                this.ApplicationContext.RegisterReceiver(wifiReceiver, new IntentFilter(Android.Net.Wifi.WifiManager.ScanResultsAvailableAction));
                wifiReceiver.OnScanCompleted += WifiReceiver_OnScanCompleted;
                // StartScan returns false when the system refuses or throttles the scan; the last
                // cached results, filtered to 2400–2500 MHz, are then delivered directly, which
                // also unregisters the receiver just registered.
                bool scanResult = wifi.StartScan();

                if (!scanResult)
                {
                    List<ScanResult> res = wifi.ScanResults.Where(x => x.Frequency > 2400 && x.Frequency < 2500).ToList();
                    WifiReceiver_OnScanCompleted(res);
                }

                try
                {
                    // Ticks every 5000 ms until OnStop; a tick only proceeds when isSearch is
                    // false.
                    tmrSearch.Interval = 5000;
                    tmrSearch.AutoReset = true;
                    tmrSearch.Start();
                }
                catch
                {

                }
            }
            else
            {
                // No scan is pending, so the next tick may search again.
                isSearch = false;
                string message = "На устройстве выключен Wi-Fi. Включите  Wi-Fi и повторите попытку.";
                Toast.MakeText(this.ApplicationContext, message, ToastLength.Long).Show();
            }
        }

        /// <summary>
        /// Runs on a timer thread. isSearch is set before the call so overlapping ticks skip while
        /// a scan and its rendering are pending; CreatePatternList or the Wi-Fi-off branch clears
        /// it.
        /// </summary>
        private void TmrSearch_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!isSearch)
            {
                isSearch = true;
                GetWifiNetworks();
            }
        }

        /// <summary>
        /// Called by WifiReceiver from the broadcast, or directly by GetWifiNetworks when StartScan
        /// fails. It unregisters the receiver so later broadcasts are ignored until the next scan,
        /// replaces WiFiNetworks, and posts rendering to the UI thread because the caller may be
        /// the timer thread. If UnregisterReceiver throws, the catch skips both the list update and
        /// the rendering.
        /// </summary>
        private void WifiReceiver_OnScanCompleted(List<ScanResult> ScanResults)
        {
            try
            {
                this.ApplicationContext.UnregisterReceiver(wifiReceiver);
                WiFiNetworks = ScanResults;

                RunOnUiThread(() =>
                {
                    CreatePatternList();
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Формируем список найденных приборов для отображения
        /// </summary>
        public void CreatePatternList()
        {

            // The table is rebuilt from scratch on each call: every matching network gets a device
            // row and a separator row, both tagged with its SSID under the tl_wifi_objects key.
            TableLayout deviceTable = FindViewById<TableLayout>(Resource.Id.tl_wifi_objects);
            deviceTable.RemoveAllViews();

            int widthPixels = Resources.DisplayMetrics.WidthPixels;
            int heightPixels = Resources.DisplayMetrics.HeightPixels;

            // Ratio of the vertical dpi to the 160-dpi baseline; at 480 Ydpi it is 3, so names are
            // drawn at 96 px in rows 192 px high.
            float densityY = Resources.DisplayMetrics.Ydpi / (float)Android.Util.DisplayMetricsDensity.Medium;

            try
            {

                // A null or empty list leaves the table empty, which the finally block turns into
                // the instructions hint.
                if (WiFiNetworks?.Count > 0)
                {
                    foreach (ScanResult scanResult in WiFiNetworks)
                    {
                        //Layout
                        if (scanResult.Ssid.Contains("SAG") || scanResult.Ssid.Contains("SAV"))
                        {
                            // Only SSIDs that contain "SAG" or "SAV" anywhere get rows; all other
                            // networks are skipped.
                            TableRow tbr = new TableRow(this);
                            tbr.SetTag(Resource.Id.tl_wifi_objects, scanResult.Ssid);
                            TableRow.LayoutParams tableRowParams =
                              new TableRow.LayoutParams(TableRow.LayoutParams.MatchParent, TableRow.LayoutParams.WrapContent);

                            tbr.LayoutParameters = tableRowParams;
                            // The margins are set after the params object is assigned, on the same
                            // instance the row holds.
                            tableRowParams.SetMargins(0, 16, 0, 16);

                            //Иконка прибора

                            ImageView deviceIcon = new ImageView(this);
                            deviceIcon.SetImageResource(Resource.Drawable.icon_settings_64);

                            var size = 64;
                            tableRowParams = new TableRow.LayoutParams(size, size);
                            tableRowParams.SetMargins(2, 0, 2, 0);
                            tableRowParams.Gravity = Android.Views.GravityFlags.Center;
                            deviceIcon.LayoutParameters = tableRowParams;
                            deviceIcon.SetPadding(2, 2, 2, 2);
                            tbr.AddView(deviceIcon);

                            //Наименование прибора

                            TextView nameView = new TextView(this);
                            // The first three characters pick the device type and the rest is
                            // shown as its number: "SAG0123" gives "Гранит №0123". Because the
                            // filter uses Contains, a name like "XSAG12" reaches the default arm
                            // and shows "Неизвестный прибор, №G12".
                            string hostName = scanResult.Ssid.Substring(0, 3) switch
                            {
                                "SAG" => "Гранит №" + scanResult.Ssid.Substring(3),
                                "SAV" => "Вектор-С №" + scanResult.Ssid.Substring(3),
                                _ => "Неизвестный прибор, №" + scanResult.Ssid.Substring(3),
                            };

                            nameView.Text = hostName;
                            nameView.SetBackgroundColor(new Color(201, 211, 238));
                            nameView.SetTextColor(Android.Graphics.Color.White);
                            var typeface = Android.Graphics.Typeface.CreateFromAsset(this.ApplicationContext.Assets, "fonts/Roboto-Thin.ttf");
                            nameView.SetTypeface(typeface, Android.Graphics.TypefaceStyle.Normal);
                            // This black text color replaces the white one set a few lines above,
                            // so the name shows black on the light blue background.
                            nameView.SetTextColor(Android.Graphics.Color.Black);
                            nameView.SetTextSize(Android.Util.ComplexUnitType.Px, 32 * densityY);
                            nameView.SetAllCaps(false);

                            // Leaves room for the two 64-px icons, the name's 16-px left margin
                            // and another 12 px; on a 1080-px-wide screen the name gets 924 px.
                            int bwidth = widthPixels - 128 - 16 - 12;
                            tableRowParams = new TableRow.LayoutParams(bwidth, (int)(64 * densityY));
                            tableRowParams.SetMargins(16, 8, 0, 8);
                            nameView.LayoutParameters = tableRowParams;
                            nameView.SetMaxLines(1);

                            // The name and the arrow both carry the SSID tag and the same click
                            // handler, so tapping either one opens the device.
                            nameView.Click += ButEdit_Click;
                            nameView.Gravity = Android.Views.GravityFlags.CenterVertical | Android.Views.GravityFlags.Left;
                            nameView.SetTag(Resource.Id.tl_wifi_objects, scanResult.Ssid);

                            tbr.AddView(nameView);


                            //Кнопка для перехода на страницу предустановок

                            ImageView ImageEdit = new ImageView(this);

                            ImageEdit.SetBackgroundColor(Android.Graphics.Color.Transparent);
                            ImageEdit.SetImageResource(Resource.Drawable.icon_right_64);
                            ImageEdit.SetPadding(2, 2, 2, 2);

                            tableRowParams = new TableRow.LayoutParams(size, size);
                            tableRowParams.Gravity = Android.Views.GravityFlags.Center;
                            tableRowParams.SetMargins(2, 0, 10, 0);

                            ImageEdit.LayoutParameters = tableRowParams;
                            ImageEdit.Click += ButEdit_Click;
                            ImageEdit.SetTag(Resource.Id.tl_wifi_objects, scanResult.Ssid);
                            tbr.AddView(ImageEdit);
                            deviceTable.AddView(tbr);

                            //Линия разделитель
                            tbr = new TableRow(this);
                            tbr.SetTag(Resource.Id.tl_wifi_objects, scanResult.Ssid);
                            tableRowParams =
              new TableRow.LayoutParams(widthPixels, TableRow.LayoutParams.WrapContent);
                            tbr.LayoutParameters = tableRowParams;
                            tableRowParams.SetMargins(0, 16, 0, 16);

                            tbr.SetPadding(0, 0, 0, 0);
                            // The separator row holds six black views, each 2 px high.
                            for (int i = 0; i < 6; i++)
                            {

                                View line = new View(this);
                                tableRowParams =
                  new TableRow.LayoutParams(TableRow.LayoutParams.MatchParent, 2);

                                tableRowParams.SetMargins(0, 0, 0, 0);
                                line.LayoutParameters = tableRowParams;
                                line.SetBackgroundColor(Android.Graphics.Color.Black);
                                tbr.AddView(line);
                            }
                            deviceTable.AddView(tbr);

                        }
                    }
                    // Drops every TableRow whose tag no longer matches an SSID in WiFiNetworks.
                    RemoveRowByTag(deviceTable);
                }
                else
                {
                    deviceTable.RemoveAllViews();
                }
            }
            catch (Exception e)
            {
            }
            finally
            {
                // finally runs even when building rows threw, so the menu item, the empty-state
                // hint and isSearch are handled on every path.
                if (currentitem != null)
                {
                    currentitem.SetEnabled(true);
                }
                // An empty table gets centered text explaining how to put the device into
                // access-point mode; the next rebuild clears it with RemoveAllViews.
                if (deviceTable.ChildCount == 0)
                {
                    try
                    {
                        RelativeLayout.LayoutParams rlp = new RelativeLayout.LayoutParams(RelativeLayout.LayoutParams.MatchParent, RelativeLayout.LayoutParams.MatchParent);
                        RelativeLayout lh = new RelativeLayout(Android.App.Application.Context);
                        lh.SetGravity(Android.Views.GravityFlags.Center);
                        lh.LayoutParameters = rlp;
                        lh.BringToFront();

                        TextView text = new TextView(Android.App.Application.Context);
                        text.Text = "Обнаружение прибора... \r\n Переведите прибор в режим точки доступа Wi-Fi. Для этого на приборе Гранит-С нажмите кнопку СТОП, на приборе Вектор-С снимите блокировку и нажмите кнопку СБРОС. Удерживайте кнопку пока индикатор СВЯЗЬ не загорится желтым цветом.";
                        text.TextSize = 18;
                        text.SetTextColor(new Color(this.GetColor(Resource.Color.white)));
                        text.Gravity = Android.Views.GravityFlags.Center;

                        // Measure(0, 0) passes unspecified specs and yields the text's natural
                        // size; the hint's height is the screen height minus that, e.g. 2000 − 400
                        // = 1600 px.
                        text.Measure(0, 0);
                        rlp = new RelativeLayout.LayoutParams(RelativeLayout.LayoutParams.MatchParent, heightPixels - text.MeasuredHeight);

                        text.LayoutParameters = rlp;

                        text.BringToFront();

                        lh.AddView(text);
                        deviceTable.AddView(lh);

                        deviceTable.Invalidate();
                    }
                    catch (Exception e)
                    {

                    }
                }
                isSearch = false;
            }
        }

        /// <summary>
        /// Walks the table in place, advancing the index only when a row is kept, because
        /// RemoveView shifts later children down. Example: rows A, B, C with B gone, so B is
        /// removed at index 1 and C, now at index 1, is checked next. Tags are compared to each
        /// SSID through Convert.ToString.
        /// </summary>
        private static void RemoveRowByTag(TableLayout tbl)
        {
            for (int i = 0; i < tbl.ChildCount;)
            {
                View childView = tbl.GetChildAt(i);

                if (childView.GetType() == typeof(TableRow))
                {
                    TableRow row = (TableRow)childView;

                    if (WiFiNetworks.Any(x => x.Ssid == Convert.ToString(row.GetTag(Resource.Id.tl_wifi_objects))) == false)
                        tbl.RemoveView(row);
                    else
                        i++;
                }

            }
        }

        /// <summary>
        /// Returns the first TableRow whose SSID tag equals tag, or null when none matches, walking
        /// the children with the same index pattern as RemoveRowByTag.
        /// </summary>
        private static TableRow FindRowByTag(TableLayout tbl, string tag)
        {
            string rowTag = null;

            for (int i = 0; i < tbl.ChildCount;)
            {
                View childView = tbl.GetChildAt(i);

                if (childView.GetType() == typeof(TableRow))
                {
                    TableRow row = (TableRow)childView;

                    rowTag = Convert.ToString(row.GetTag(Resource.Id.tl_wifi_objects));

                    if (tag == rowTag)
                        // Можно будет и удалить, но лучше все-таки вернуть найденную строку
                        return row;
                    else
                        i++;
                }

            }
            // Result not found
            return null;
        }

        /// <summary>
        /// The sender is the name TextView or the arrow ImageView; its SSID tag goes to
        /// PatternActivity as the "wifiName" extra. A missing or unreadable tag leaves an empty
        /// string and shows an error toast instead.
        /// </summary>
        private void ButEdit_Click(object sender, EventArgs e)
        {
            string hostName = "";
            try
            {
                View v = (View)sender;
                hostName = Convert.ToString(v.GetTag(Resource.Id.tl_wifi_objects));
            }
            catch
            {

            }
            if (hostName != "")
            {
                Intent intent = new Intent(this, typeof(PatternActivity));
                intent.PutExtra("wifiName", hostName);
                this.StartActivity(intent);
            }
            else
            {
                Toast.MakeText(this.ApplicationContext, "Ошибка подключения к прибору! Повторите попытку позднее", ToastLength.Long).Show();
            }
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.main_menu, menu);
            return base.OnCreateOptionsMenu(menu);
        }


        /// <summary>
        /// Only the settings item is handled here; the base result is returned for every item,
        /// including after SettingsActivity starts.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            int id = item.ItemId;
            if (id == Resource.Id.sectingsitem)
            {
                Intent intent = new Intent(this, typeof(SettingsActivity));
                this.StartActivity(intent);
            }
            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Broadcast receiver for scan results; each instance serves one scan, because the handler
        /// unregisters it after the first result. Any exception while reading results is swallowed.
        /// </summary>
        private class WifiReceiver : BroadcastReceiver
        {
            public delegate void WiFiScanCompleted(List<ScanResult> ScanResults);
            public event WiFiScanCompleted OnScanCompleted;

            public override void OnReceive(Context context, Intent intent)
            {
                try
                {
                    // Frequency is in MHz, so only networks in the 2.4 GHz band are kept and 5 GHz
                    // results are dropped.
                    List<ScanResult> res = wifi.ScanResults.Where(x => x.Frequency > 2400 && x.Frequency < 2500).ToList();

                    OnScanCompleted?.Invoke(res);
                }
                catch
                {

                }
            }
        }

    }
}
