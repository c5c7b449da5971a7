/*
 * Lets the user read and rewrite a Wi-Fi panel's settings. The activity joins the panel's own
 * access point, reads the form on its web page to fill the SSID, password, address and object
 * fields, and on save sends those fields back as a query string to save.html while storing them in
 * a local SQLite database. OnCreate builds the form, pre-fills it from the database when the
 * SaveLastValue preference is on, and starts a one-shot timer that triggers the read. Reading and
 * saving share one connect path: ConfigurationWifiNetwork, then AddNetwork or
 * GetExistingNetworkId, then up to three ReConnectToNetwork attempts, each followed by a wait on
 * the static isConnection flag. Each database method opens the shared MainActivity.conn connection
 * when it finds it closed, and OnStop releases the process-wide network binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Timers;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Content;
using AngleSharp.Html.Parser;
using AngleSharp.Dom;
using Android.Text;
using Android.Views.InputMethods;
using Android.Preferences;
using Android.Net;
using Android.Net.Wifi;
using System.Data;
using Mono.Data.Sqlite;
using Android.Runtime;
using System.Threading.Tasks;
using TransportType = Android.Net.TransportType;

namespace DrasaNor
{
    /// <summary>
    /// Activity for configuring one panel. The panel's SSID arrives in the "wifiName" intent extra
    /// and serves both as the Wi-Fi network to join and as the Device.Name key in the database.
    /// </summary>
    [Activity(Label = "Подключиться к прибору")]
    public class PatternActivity : Activity
    {
        /// <summary>
        /// Row of the Device table joined with its PCN row, as GetDevice returns it; here it is
        /// used only to pre-fill the form.
        /// </summary>
        class Device
        {
            public string DeviceName { get; set; }
            public string SSID { get; set; }
            public string WiFiPassword { get; set; }
            /// <summary>
            /// Linked PCN record, filled by GetDevice from the joined Address and Port columns.
            /// </summary>
            public PCN Pcn { get; set; }

            public Device(string DeviceName, string SSID, string WiFiPassword, PCN Pcn)
            {
                this.DeviceName = DeviceName;
                this.SSID = SSID;
                this.WiFiPassword = WiFiPassword;
                this.Pcn = Pcn;
            }
        }

        /// <summary>
        /// Address and port pair from the PCN table. The port is unsigned 16-bit, which matches the
        /// 0 to 65535 range save_Click enforces before it writes a port.
        /// </summary>
        class PCN
        {
            public string Address { get; set; }
            public ushort Port { get; set; }

            public PCN(string Address, ushort Port)
            {
                this.Address = Address;
                this.Port = Port;
            }
        }

        /// <summary>
        /// SSID of the panel taken from the intent; the same value names the network to join and
        /// the Device row to read or write.
        /// </summary>
        private string deviceName = "";

        private AutoCompleteTextView wifiName;
        /// <summary>
        /// Form fields: GetSettingFromDevice fills them from the panel, and save_Click reads them
        /// back.
        /// </summary>
        private EditText passwordWifi, pcnAddress, pcnPort, pcnObject;

        /// <summary>
        /// Set in OnCreate and static, so ReConnectToNetwork and OnStop use the same instance for
        /// network requests and for unbinding.
        /// </summary>
        public static ConnectivityManager connectivityManager;
        /// <summary>
        /// Static flag the connect loops poll while they wait for the requested Wi-Fi network.
        /// ReConnectToNetwork clears it before each new request, and the wait ends early once it
        /// turns true.
        /// </summary>
        public static bool isConnection = false;

        /// <summary>
        /// Default shared preferences: OnCreate reads SaveLastValue from them, and
        /// GetSettingFromDevice reads the fallback Port.
        /// </summary>
        ISharedPreferences settings = PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);

        /// <summary>
        /// One-shot timer that starts the panel read shortly after OnCreate. Elapsed runs on a
        /// thread-pool thread, so the read sends its UI changes through RunOnUiThread.
        /// </summary>
        private Timer tmrReadSettings = new Timer();


        /// <summary>
        /// Stores the connectivity manager, wires the handlers of each field and pre-fills from the
        /// database. It then hides the save button behind the progress bar until the first read
        /// from the panel has finished.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            connectivityManager = (ConnectivityManager)GetSystemService(Android.Content.Context.ConnectivityService);

            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.PatternLayout);

            ActionBar bar = ActionBar;
            bar.SetBackgroundDrawable(new ColorDrawable(new Color(92, 104, 148)));
            bar.SetDisplayHomeAsUpEnabled(true);
            SetTitle(Resource.String.NameConfigure);

            // The font is applied to the save button and to each field with a bold style.
            Typeface fontBold = Typeface.CreateFromAsset(ApplicationContext.Assets, "fonts/Roboto-Thin.ttf");

            Button save = FindViewById<Button>(Resource.Id.save);
            save.SetTypeface(fontBold, TypefaceStyle.Bold);
            // Focus starts on the save button rather than on an edit field.
            save.RequestFocus();

            save.Click += save_Click;

            CheckBox checkPassword = FindViewById<CheckBox>(Resource.Id.CheckPassword);
            checkPassword.CheckedChange += CheckPassword_CheckedChange;

            // If the extra is absent this is null, and the Name=@name query then matches no row,
            // because a SQL comparison with NULL is never true.
            deviceName = Intent.GetStringExtra("wifiName");
            
            var device = GetDevice(deviceName);

            if (device == null)
            {
                // Falls back to the device with the highest ID, so the form can still be
                // pre-filled for a panel that has no stored row.
                device = GetDevice();
            }

            wifiName = FindViewById<AutoCompleteTextView>(Resource.Id.WiFiNames);
            List<string> wifiNames = new List<string>();
            // Collects distinct SSIDs from the scan list held by MainActivity and keeps first-seen
            // order; scan results A, B, A give the suggestions A, B.
            for (int i = 0; i < MainActivity.WiFiNetworks.Count; i++)
            {
                if (!wifiNames.Any(x => x == MainActivity.WiFiNetworks[i].Ssid))
                {
                    wifiNames.Add(MainActivity.WiFiNetworks[i].Ssid);
                }
            }

            ArrayAdapter autocompleteAdapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleSpinnerItem, wifiNames.ToArray());
            
            wifiName.Adapter = autocompleteAdapter;
            // Any text change in any field re-enables the save button through checkTextBoxes.
            wifiName.TextChanged += Param_TextChanged;
            wifiName.SetTypeface(fontBold, TypefaceStyle.Bold);

            // Picking a suggestion looks up a stored password for that SSID.
            wifiName.ItemClick += AutoComplete_ItemClick;

            passwordWifi = FindViewById<EditText>(Resource.Id.WiFiPassword);
            passwordWifi.FocusChange += Edt_FocusChange;
            passwordWifi.TextChanged += Param_TextChanged;
            passwordWifi.SetTypeface(fontBold, TypefaceStyle.Bold);

            pcnAddress = FindViewById<EditText>(Resource.Id.PCNAddress);
            pcnAddress.FocusChange += Edt_FocusChange;
            pcnAddress.TextChanged += Param_TextChanged;
            pcnAddress.SetTypeface(fontBold, TypefaceStyle.Bold);

            pcnPort = FindViewById<EditText>(Resource.Id.PCNPort);
            pcnPort.FocusChange += Edt_FocusChange;
            pcnPort.TextChanged += Param_TextChanged;
            pcnPort.SetTypeface(fontBold, TypefaceStyle.Bold);

            pcnObject = FindViewById<EditText>(Resource.Id.PCNObject);
            pcnObject.FocusChange += Edt_FocusChange;
            pcnObject.TextChanged += Param_TextChanged;
            pcnObject.SetTypeface(fontBold, TypefaceStyle.Bold);

            // With "save last values" on, the fields start from the saved device; the panel's own
            // values replace them once read.
            if (device != null && settings.GetBoolean("SaveLastValue", false))
            {
                wifiName.Text = device.SSID;
                passwordWifi.Text = device.WiFiPassword;
                pcnAddress.Text = device.Pcn.Address;
                // The port is shown as its decimal number; an empty or zero port is later replaced
                // in the finally block of GetSettingFromDevice.
                pcnPort.Text = device.Pcn.Port.ToString();
            }

            ScrollView svPanelSettings = FindViewById<ScrollView>(Resource.Id.svPanelSettings);
            // Marks the settings scroll view disabled while the read runs.
            svPanelSettings.Enabled = false;

            Button btnSave = FindViewById<Button>(Resource.Id.save);
            // The save button stays hidden and the progress bar stays shown until the finally
            // block of GetSettingFromDevice swaps them back.
            btnSave.Visibility = ViewStates.Gone;

            ProgressBar ReadSettingsProgressBar = FindViewById<ProgressBar>(Resource.Id.ReadSettingsProgressBar);
            ReadSettingsProgressBar.Visibility = ViewStates.Visible;

            // 500 ms delay with AutoReset off, so Elapsed fires once.
            tmrReadSettings.Interval = 500;
            tmrReadSettings.AutoReset = false;
            tmrReadSettings.Elapsed += ReadSettings_Elapsed;
            tmrReadSettings.Start();
        }

        /// <summary>
        /// Clears any process-wide network binding when the activity stops, so later traffic
        /// follows the system's default network again. On API 23 and up this uses
        /// BindProcessToNetwork(null), on API 21 and 22 the older static SetProcessDefaultNetwork,
        /// and below 21 nothing is done.
        /// </summary>
        protected override void OnStop()
        {
            base.OnStop();


            if ((int)Android.OS.Build.VERSION.SdkInt >= 23)
            {
                if (connectivityManager != null)
                {
                    connectivityManager.BindProcessToNetwork(null);
                }
            }
            else if ((int)Android.OS.Build.VERSION.SdkInt >= 21)
            {
                ConnectivityManager.SetProcessDefaultNetwork(null);
            }


        }


        /// <summary>
        /// Stops the timer and starts the asynchronous read, which returns to this handler at its
        /// first await.
        /// </summary>
        private void ReadSettings_Elapsed(object sender, ElapsedEventArgs e)
        {
            HideKeyboard();

            tmrReadSettings.Stop();

            GetSettingFromDevice();
        }

        /// <summary>
        /// Joins the panel's network and fills the form from the first form on the panel's root
        /// page. Each of three attempts calls ReConnectToNetwork, waits out the connect window when
        /// a new request was made, and talks to the panel only when the current network ID equals
        /// the target. A successful parse returns from inside the try, so error stays null and the
        /// finally block only restores the UI. Any other outcome shows the connection error dialog.
        /// </summary>
        private async void GetSettingFromDevice()
        {
            Exception error = null;
            int previousNetId = -1;

            try
            {
                previousNetId = MainActivity.wifi.ConnectionInfo.NetworkId;

                // Builds a WPA-PSK profile for deviceName. AddNetwork returns -1 when it cannot
                // add the profile, and then the ID of an already configured network with that SSID
                // is used instead.
                WifiConfiguration wifiConfiguration = ConfigurationWifiNetwork(deviceName);

                int newNetwork = MainActivity.wifi.AddNetwork(wifiConfiguration);

                if (newNetwork == -1)
                {
                    newNetwork = GetExistingNetworkId(deviceName, MainActivity.wifi);
                }

                bool isNeedWait = false;
                // i takes the values 1, 2 and 3, which gives three connect attempts.
                for (int i = 1; i < 4; i++)
                {
                    if (ReConnectToNetwork(newNetwork, MainActivity.wifi, out isNeedWait))
                    {
                        // The network gets up to 10 s to come up; else the next attempt begins.
                        if (isNeedWait)
                        {
                            for (int wait = 0; !isConnection && wait < 100; wait++)
                            {
                                await Task.Delay(100);
                            }                            
                        }
                        
                        // Because of the null-conditional, a missing ConnectionInfo yields null,
                        // which never equals newNetwork, so the attempt is skipped.
                        if (MainActivity.wifi.ConnectionInfo?.NetworkId == newNetwork)
                        {
                            // The DHCP server of the joined network is taken as the panel's
                            // address. DhcpInfo stores it with the first octet in the low byte,
                            // and the IPAddress long constructor reads it the same way: 0x0101A8C0
                            // becomes 192.168.1.1.
                            IPAddress ipAddress = new IPAddress((uint)MainActivity.wifi.DhcpInfo.ServerAddress);

                            using (WebClient wb = new WebClient())
                            {
                                try
                                {
                                    // Fetches the panel's root page. A download or parse failure
                                    // is only logged, and the loop moves on to the next attempt.
                                    string response = wb.DownloadString("http://" + ipAddress.ToString());

                                    HtmlParser parser = new HtmlParser();

                                    var document = parser.ParseDocument(response);

                                    // Only the first form on the page is read; a page with no form
                                    // counts as a failed attempt.
                                    var form = document.QuerySelector<AngleSharp.Html.Dom.IHtmlFormElement>("form");

                                    if (form != null)
                                    {
                                        // Field updates run on the UI thread because this method
                                        // continues on thread-pool threads after the timer and the
                                        // awaits.
                                        RunOnUiThread(() =>
                                        {
                                            foreach (var elem in form.QuerySelectorAll("input"))
                                            {
                                                // Each input is cast to an input element; names
                                                // outside the five handled cases are ignored.
                                                var CurElem = (AngleSharp.Html.Dom.IHtmlInputElement)elem;
                                                switch (CurElem.Name)
                                                {
                                                    case "ssid":
                                                        wifiName.Text = CurElem.Value.Trim();
                                                        break;
                                                    case "pwd":
                                                        passwordWifi.Text = CurElem.Value.Trim();
                                                        break;
                                                    case "pcn":
                                                        // The address is lowercased and stripped of all
                                                        // whitespace and control characters, the same
                                                        // normalization save_Click applies. For example, "
                                                        // Srv 01\n" becomes "srv01".
                                                        pcnAddress.Text = new string(CurElem.Value.ToLower().Where(c => !Char.IsControl(c) && !Char.IsWhiteSpace(c)).ToArray());
                                                        break;
                                                    // The panel's port value is not copied; the field
                                                    // keeps whatever the database or the fallback in
                                                    // finally supplies.
                                                    case "port":
                                                        break;
                                                    case "obj":
                                                        string tmpObj = CurElem.Value.Trim();
                                                        // A value that is not a whole number is replaced by
                                                        // the pcnObjNumberValue resource default. For
                                                        // example, " 12 " becomes "12", and "x" becomes the
                                                        // default.
                                                        int tmpObjValue = Convert.ToInt32(GetString(Resource.String.pcnObjNumberValue));
                                                        if (!Int32.TryParse(tmpObj, out tmpObjValue))
                                                        {
                                                            tmpObjValue = Convert.ToInt32(GetString(Resource.String.pcnObjNumberValue));
                                                        }
                                                        tmpObj = tmpObjValue.ToString();
                                                        pcnObject.Text = tmpObj;
                                                        break;
                                                }
                                            }
                                        });

                                        // Returning here skips the failure assignment below, but
                                        // the finally block still runs.
                                        return;
                                    }
                                }
                                catch(Exception e1)
                                {
                                    // The error is only logged, and the outer loop goes on to the
                                    // next attempt.
                                    Console.WriteLine(e1.Message);
                                }
                            }
                        }
                    }

                }
                // No attempt read the panel's form: that is a failure too.
                error = new WebException("Не удалось загрузить настройки из прибора");
            }
            catch (Exception e)
            {
                error = e;
            }
            finally
            {                
                // Failures are reported only by a dialog; the UI is restored in either case.
                if (error != null)
                {
                    ShowMessageBoxOK("Ошибка соединения с прибором! Не удалось загрузить настройки из прибора!", false);
                }

                RunOnUiThread(() =>
                {
                    // An empty or zero port is replaced with the Port preference, or with the
                    // pcnPortValue resource when that preference is unset.
                    if (pcnPort.Text == "0" || pcnPort.Text == "")
                    {
                        int port = settings.GetInt("Port", Convert.ToInt32(GetString(Resource.String.pcnPortValue)));
                        pcnPort.Text = port.ToString();
                    }
                    
                    // Enables the SSID, password, address and object fields, then makes save
                    // visible and focused and hides the progress bar.
                    wifiName.Enabled = true;
                    passwordWifi.Enabled = true;
                    pcnAddress.Enabled = true;
                    pcnObject.Enabled = true;

                    Button btnSave = FindViewById<Button>(Resource.Id.save);
                    btnSave.Visibility = ViewStates.Visible;
                    btnSave.RequestFocus();

                    ProgressBar ReadSettingsProgressBar = FindViewById<ProgressBar>(Resource.Id.ReadSettingsProgressBar);
                    ReadSettingsProgressBar.Visibility = ViewStates.Gone;
                });
                

            }
        }

        /// <summary>
        /// Switches the password field between masked and plain-text input as the checkbox toggles.
        /// </summary>
        private void CheckPassword_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            EditText pass = FindViewById<EditText>(Resource.Id.WiFiPassword);

            if (e.IsChecked)
            {
                pass.InputType = Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationVisiblePassword;
            }
            else
            {
                pass.InputType = Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationPassword;
            }
        }

        /// <summary>
        /// When a suggested SSID is picked, fills the password from the first Device row whose WiFi
        /// column equals it, or clears the field when no row matches. It opens the shared
        /// connection if it is closed and closes it afterwards.
        /// </summary>
        void AutoComplete_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            if (MainActivity.conn.State == ConnectionState.Closed)
            {
                MainActivity.conn.Open();
            }

            using (SqliteCommand command = MainActivity.conn.CreateCommand())
            {
                AutoCompleteTextView wifiNames = FindViewById<AutoCompleteTextView>(Resource.Id.WiFiNames);

                command.CommandText = "SELECT * FROM Device WHERE Device.WiFi=@wifi;";
                command.Parameters.AddWithValue("@wifi", wifiNames.Text);

                using var reader = command.ExecuteReader();

                EditText passwordWifi = FindViewById<EditText>(Resource.Id.WiFiPassword);

                if (reader.HasRows)
                {
                    passwordWifi.Text = reader["Password"].ToString();
                }
                else
                {
                    passwordWifi.Text = "";
                }
            }

            if (MainActivity.conn.State == ConnectionState.Open)
            {
                MainActivity.conn.Close();
            }
        }
        
        /// <summary>
        /// The Home (up) arrow enabled in OnCreate closes this activity; other items go to the base
        /// handler.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            int id = item.ItemId;
            if (id == Android.Resource.Id.Home)
            {
                Finish();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        void Edt_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
        }

        /// <summary>
        /// Any text change in a field enables the save button.
        /// </summary>
        void Param_TextChanged(object sender, TextChangedEventArgs e)
        {
            checkTextBoxes();
        }

        private void checkTextBoxes()
        {
            Button btnSave = FindViewById<Button>(Resource.Id.save);
            btnSave.Enabled = true;
        }

        /// <summary>
        /// Hides the soft keyboard for whichever view holds focus; it does nothing when no view has
        /// focus or no input manager is available.
        /// </summary>
        private void HideKeyboard()
        {
            var inputMethodManager = Application.GetSystemService(Context.InputMethodService) as InputMethodManager;
            View currentFocus = Window.CurrentFocus;

            if (inputMethodManager != null && currentFocus != null)
            {
                inputMethodManager.HideSoftInputFromWindow(currentFocus.WindowToken, HideSoftInputFlags.None);
            }
        }

        /// <summary>
        /// Writes the form to the panel and to the database. After a 1 s pause it joins the panel's
        /// network with the same three-attempt loop as GetSettingFromDevice. On the target network
        /// it normalizes the fields, stores them through GetOrCreatePCNID and GetOrCreateDeviceID,
        /// and requests save.html with them as query parameters. A reply with an h2 heading counts
        /// as success: the previous network is re-joined and OK on the dialog closes the activity.
        /// A reply without it ends the loop with an error dialog, and a web error records net_error
        /// and moves on to the next attempt.
        /// </summary>
        private async void save_Click(object sender, EventArgs e)
        {
            HideKeyboard();

            Button save = FindViewById<Button>(Resource.Id.save);
            // The button is hidden while the save runs; the finally block shows it again.
            save.Visibility = ViewStates.Gone;

            ProgressBar ReadSettingsProgressBar = FindViewById<ProgressBar>(Resource.Id.ReadSettingsProgressBar);
            ReadSettingsProgressBar.Visibility = ViewStates.Visible;


            //Обязательная задержка!
            await Task.Delay(1000);


            Exception net_error = null;
            int previousNetId = -1;
            // retryCount is declared outside the loop so the success message can report it; with
            // maxCount 4 the loop tries 1, 2 and 3.
            int retryCount = -1;
            int maxCount = 4;

            try
            {
                // Closes the shared database connection here; the database methods reopen it when
                // needed.
                if (MainActivity.conn.State == ConnectionState.Open)
                {
                    MainActivity.conn.Close();
                }

                WifiConfiguration wifiConfiguration = ConfigurationWifiNetwork(deviceName);

                // Remembered so that after a successful save the phone can go back to the network
                // it was on before.
                previousNetId = MainActivity.wifi.ConnectionInfo.NetworkId;

                int targetNetwork = MainActivity.wifi.AddNetwork(wifiConfiguration);

                if (targetNetwork == -1)
                {
                    targetNetwork = GetExistingNetworkId(deviceName, MainActivity.wifi);
                }

                bool isNeedWait = false;
                for (retryCount = 1; retryCount < maxCount; retryCount++)
                {
                    if (ReConnectToNetwork(targetNetwork, MainActivity.wifi, out isNeedWait))
                    {
                        // The network gets up to 10 s to come up; else the next attempt begins.
                        if (isNeedWait)
                        {
                            for (int wait = 0; !isConnection && wait < 100; wait++)
                            {
                                await Task.Delay(100);
                            }
                        }

                        if (MainActivity.wifi.ConnectionInfo?.NetworkId == targetNetwork)
                        {
                            IPAddress ipAddress = new IPAddress((uint)MainActivity.wifi.DhcpInfo.ServerAddress);

                            string ssid = wifiName.Text;
                            string pwd = passwordWifi.Text;

                            // Same normalization as the read path: lowercase, with no whitespace
                            // or control characters.
                            string tpcn = new string(pcnAddress.Text.ToLower().Where(c => !Char.IsControl(c) && !Char.IsWhiteSpace(c)).ToArray());

                            string tmport = pcnPort.Text;
                            int tmportValue = Convert.ToInt32(GetString(Resource.String.pcnPortValue));
                            // The port falls back to the pcnPortValue resource when it is not an
                            // integer or lies outside 0 to 65535. For example, "70000" and "abc"
                            // both become the default, while "502" stays 502.
                            if (!Int32.TryParse(tmport, out tmportValue) || tmportValue < 0 || tmportValue > UInt16.MaxValue)
                            {
                                tmportValue = Convert.ToInt32(GetString(Resource.String.pcnPortValue));
                            }
                            tmport = tmportValue.ToString();

                            string tobj = pcnObject.Text;
                            int tobjValue = Convert.ToInt32(GetString(Resource.String.pcnObjNumberValue));
                            // An object number that is not numeric becomes the pcnObjNumberValue
                            // default.
                            if (!Int32.TryParse(tobj, out tobjValue))
                            {
                                tobjValue = Convert.ToInt32(GetString(Resource.String.pcnObjNumberValue));
                            }
                            tobj = tobjValue.ToString();

                            // Database errors are swallowed, so a storage failure does not stop
                            // the values from being sent to the panel.
                            try
                            {
                                int idpcn = GetOrCreatePCNID(tpcn, Convert.ToInt32(tmport));

                                // The device row is written only after a positive PCN ID is
                                // returned, because the row stores that ID as IDPCN.
                                if (idpcn > 0)
                                {
                                    GetOrCreateDeviceID(this.deviceName, ssid, pwd, idpcn);
                                }
                            }
                            catch
                            {

                            }




                            using (WebClient wc = new WebClient())
                            {
                                try
                                {
                                    // WebClient URL-encodes these pairs and appends them to the
                                    // request URL.
                                    wc.QueryString.Add("ssid", ssid);
                                    wc.QueryString.Add("pwd", pwd);
                                    wc.QueryString.Add("pcn", tpcn);
                                    wc.QueryString.Add("port", tmport);
                                    wc.QueryString.Add("obj", tobj);

                                    string response = wc.DownloadString("http://" + ipAddress.ToString() + "/save.html");

                                    HtmlParser parser = new HtmlParser();

                                    var document = parser.ParseDocument(response);

                                    // The panel's reply is judged only by whether it contains an
                                    // h2 element.
                                    var heading = document.QuerySelector<AngleSharp.Html.Dom.IHtmlHeadingElement>("h2");

                                    if (heading != null)
                                    {
                                        net_error = null;

                                        if (previousNetId != -1)
                                        {
                                            // Re-joins the network that was active before, if
                                            // there was one.
                                            ReConnectToNetwork(previousNetId, MainActivity.wifi, out isNeedWait);
                                        }

                                        // Passing true makes OK finish the activity.
                                        ShowMessageBoxOK("Прибор успешно запрограммирован! \r\n" + "Количество попыток = " + retryCount, true);

                                        break;
                                    }
                                    else
                                    {
                                        ShowMessageBoxOK("Ошибка сохранения настроек! \r\nПроверьте корректность введенных данных и повторите попытку.", false);

                                        break;
                                    }
                                }
                                catch (WebException e1)
                                {
                                    // The error is kept and the loop moves on; the finally block
                                    // shows the one stored last.
                                    net_error = e1;
                                }
                                catch (Exception e2)
                                {
                                    net_error = e2;
                                }
                            }
                        }
                        else
                        {
                            // Reached when the network ID after the wait differs from the target.
                            net_error = new Exception("Не удалось подключиться к прибору! Возможно прибор вышел из режима конфигурирования! Переведите прибор в режим конфигурирования и повторите попытку.");
                        }
                    }
                    else
                    {
                        // ReConnectToNetwork returns false only for a network ID of -1, so here no
                        // configured network was found for the panel.
                        net_error = new Exception("Не удалось подключиться к прибору! Повторите попытку еще раз.");
                    }
                }
            }
            catch (System.Exception ex)
            {
                net_error = ex;
            }
            finally
            {
                if (net_error != null)
                {
                    // Shows the error message followed by the inner exception's message when there
                    // is one.
                    ShowMessageBoxOK("Ошибка соединения с прибором! " + net_error.Message + " " + net_error.InnerException?.Message ?? "", false);
                }

                net_error = null;

                // Restores the progress bar and the button on every path, then pauses for another
                // second.
                ReadSettingsProgressBar.Visibility = ViewStates.Gone;

                save.Visibility = ViewStates.Visible;

                //Обязательная задержка!
                await Task.Delay(1000);
            }
        }







        /// <summary>
        /// Finds the ID of an already configured network for SSID and allows quotes on either side:
        /// a deviceName of Panel matches a stored SSID written as quoted "Panel" through the second
        /// test. Returns -1 when no entry matches.
        /// </summary>
        private int GetExistingNetworkId(string SSID, WifiManager wifiManager)
        {
            foreach (var network in wifiManager.ConfiguredNetworks)
            {
                if (SSID == network.Ssid || "\"" + SSID + "\"" == network.Ssid || SSID == "\"" + network.Ssid + "\"")
                {
                    return network.NetworkId;
                }
            }
            return -1;
        }


        /// <summary>
        /// Returns a Device built from the Device row joined with PCN whose Name equals deviceName,
        /// or null when no row matches.
        /// </summary>
        private Device GetDevice(string deviceName)
        {
            if (MainActivity.conn.State == ConnectionState.Closed)
            {
                MainActivity.conn.Open();
            }

            using (SqliteCommand command = MainActivity.conn.CreateCommand())
            {
                command.CommandText = "SELECT * FROM Device LEFT JOIN PCN ON Device.IDPCN=PCN.ID WHERE Device.Name=@name;";
                command.Parameters.AddWithValue("@name", deviceName);

                using var reader = command.ExecuteReader();

                if (reader.HasRows)
                {
                    Device dev = new Device(
                        deviceName,
                        reader["WiFi"].ToString(),
                        reader["Password"].ToString(),
                        new PCN(reader["Address"].ToString(), Convert.ToUInt16(reader["Port"]))
                        );

                    return dev;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the device with the highest ID, which the descending order puts first, or null
        /// when the table is empty.
        /// </summary>
        private Device GetDevice()
        {
            if (MainActivity.conn.State == ConnectionState.Closed)
            {
                MainActivity.conn.Open();
            }

            using (SqliteCommand command = MainActivity.conn.CreateCommand())
            {
                command.CommandText = "SELECT * FROM Device LEFT JOIN PCN ON Device.IDPCN=PCN.ID ORDER BY Device.ID DESC;";

                using var reader = command.ExecuteReader();

                if (reader.HasRows)
                {
                    Device dev = new Device(
                        reader["Name"].ToString(),
                        reader["WiFi"].ToString(),
                        reader["Password"].ToString(),
                        new PCN(reader["Address"].ToString(), Convert.ToUInt16(reader["Port"]))
                        );

                    return dev;
                }
            }

            return null;
        }

        /// <summary>
        /// Inserts or updates the Device row keyed by Name and sets its WiFi, Password and IDPCN.
        /// For a new row the same command reads the generated ID back through last_insert_rowid().
        /// For an existing row it updates that row and returns its ID. It returns 0 when the insert
        /// yields no ID.
        /// </summary>
        private int GetOrCreateDeviceID(string deviceName, string ssid, string pwd, int idpcn)
        {
            if (MainActivity.conn.State == ConnectionState.Closed)
            {
                MainActivity.conn.Open();
            }

            using (SqliteCommand com = MainActivity.conn.CreateCommand())
            {
                //Проверка наличия устройства
                com.CommandText = "SELECT * FROM Device WHERE Name=@name;";
                com.Parameters.AddWithValue("@name", deviceName);

                using var rd = com.ExecuteReader();

                if (!rd.HasRows)
                {
                    using (SqliteCommand command = MainActivity.conn.CreateCommand())
                    {
                        //Добавление устройства
                        command.CommandText = "INSERT INTO Device (Name, WiFi, Password, IDPCN) VALUES (" +
                            "@name," +
                            "@wifi," +
                            "@password, " +
                            " " + idpcn + "" +
                            "); " + "SELECT ID FROM Device WHERE rowid=last_insert_rowid();";
                        command.Parameters.AddWithValue("@name", deviceName);
                        command.Parameters.AddWithValue("@wifi", ssid);
                        command.Parameters.AddWithValue("@password", pwd);


                        using var reader = command.ExecuteReader();

                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                return Convert.ToInt32(reader[0]);
                            }
                        }
                    }
                }
                else
                {
                    using (SqliteCommand command = MainActivity.conn.CreateCommand())
                    {
                        command.CommandText = "UPDATE Device " +
                            "SET WiFi=@wifi, " +
                            "Password=@password, " +
                            "IDPCN=" + idpcn + " " +
                            "WHERE ID=" + rd["ID"]?.ToString() + ";";
                        command.Parameters.AddWithValue("@wifi", ssid);
                        command.Parameters.AddWithValue("@password", pwd);

                        command.ExecuteNonQuery();
                    }
                    
                    return Convert.ToInt32(rd["ID"]);
                }
            }

            MainActivity.conn.Close();

            return 0;
        }

        /// <summary>
        /// Finds or creates the PCN row keyed by address and port together. A matching row is
        /// rewritten with the same values and its ID is returned; otherwise a row is inserted and
        /// its new ID read back, so repeated saves of the same pair reuse one row. It returns 0
        /// when the insert yields no ID.
        /// </summary>
        private int GetOrCreatePCNID(string address, int port)
        {
            if (MainActivity.conn.State == ConnectionState.Closed)
            {
                MainActivity.conn.Open();
            }

            using (SqliteCommand com = MainActivity.conn.CreateCommand())
            {
                //Проверка наличия PCN
                com.CommandText = "SELECT * FROM PCN WHERE [Address]=@address AND Port=" + port + ";";
                com.Parameters.AddWithValue("@address", address);

                using var rd = com.ExecuteReader();

                if (!rd.HasRows)
                {
                    using (SqliteCommand command = MainActivity.conn.CreateCommand())
                    {
                        //Добавление PCN
                        command.CommandText = "INSERT INTO PCN ([Address], Port) VALUES (" +
                            "@address," + port + "); " + 
                            "SELECT ID FROM PCN WHERE rowid=last_insert_rowid();";
                        command.Parameters.AddWithValue("@address", address);

                        using var reader = command.ExecuteReader();

                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                return Convert.ToInt32(reader[0]);
                            }
                        }
                    }
                }
                else
                {
                    using (SqliteCommand command = MainActivity.conn.CreateCommand())
                    {
                        //обновление
                        command.CommandText = "UPDATE PCN " +
                            "SET [Address]=@address, " + 
                            "Port=" + port + " " +
                            "WHERE ID=" + rd["ID"]?.ToString() + ";";
                        command.Parameters.AddWithValue("@address", address);

                        command.ExecuteNonQuery();
                    }


                    return Convert.ToInt32(rd["ID"]);
                }
            }

            MainActivity.conn.Close();

            return 0;
        }



        /// <summary>
        /// Shows a dialog with a single OK button that cannot be cancelled. The call is marshalled
        /// to the UI thread, so background callers can use it. With CloseActivity false, OK
        /// dismisses the dialog held in alert; with true, OK finishes the activity. Errors while
        /// creating or showing the dialog are swallowed.
        /// </summary>
        private void ShowMessageBoxOK(string message, bool CloseActivity = false)
        {
            RunOnUiThread(() =>
            {
                AlertDialog.Builder builder = new AlertDialog.Builder(this);

                if (!CloseActivity)
                {
                    builder.SetTitle("Программирование прибора")
                        .SetMessage(message)
                        .SetCancelable(false)
                        .SetPositiveButton("OK", delegate
                        {
                            if (alert != null)
                            {
                                alert.Dismiss();
                            }
                        });
                }
                else
                {
                    builder.SetTitle("Программирование прибора")
                        .SetMessage(message)
                        .SetCancelable(false)
                        .SetPositiveButton("OK", delegate
                        {
                            Finish();
                        });
                }

                try
                {
                    alert = builder.Create();
                    alert.Show();
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Latest dialog from ShowMessageBoxOK; each call replaces it.
        /// </summary>
        AlertDialog alert;

        /// <summary>
        /// Builds a WPA/WPA2 personal profile for the given SSID that accepts TKIP or CCMP pairwise
        /// ciphers and TKIP, CCMP or WEP group ciphers. The SSID and the key are wrapped in double
        /// quotes, which WifiConfiguration reads as text rather than hex. The maximum priority
        /// ranks the profile above other saved networks.
        /// </summary>
        private WifiConfiguration ConfigurationWifiNetwork(string wifiName)
        {
            WifiConfiguration wifiConfiguration = new WifiConfiguration();
            wifiConfiguration.Ssid = "\"" + wifiName + "\"";
            wifiConfiguration.StatusField = WifiStatus.Enabled;
            wifiConfiguration.Priority = int.MaxValue;
            wifiConfiguration.AllowedProtocols.Set((int)ProtocolType.Rsn);
            wifiConfiguration.AllowedProtocols.Set((int)ProtocolType.Wpa);
            wifiConfiguration.AllowedKeyManagement.Set((int)KeyManagementType.WpaPsk);
            wifiConfiguration.AllowedPairwiseCiphers.Set((int)PairwiseCipherType.Tkip);
            wifiConfiguration.AllowedPairwiseCiphers.Set((int)PairwiseCipherType.Ccmp);
            wifiConfiguration.AllowedGroupCiphers.Set((int)GroupCipherType.Tkip);
            wifiConfiguration.AllowedGroupCiphers.Set((int)GroupCipherType.Ccmp);
            wifiConfiguration.AllowedGroupCiphers.Set((int)GroupCipherType.Wep104);
            wifiConfiguration.AllowedGroupCiphers.Set((int)GroupCipherType.Wep40);
            wifiConfiguration.PreSharedKey = "\"YOUR_DEVICE_WIFI_PASSWORD\"";

            return wifiConfiguration;
        }

        /// <summary>
        /// Starts a switch to targetNetwork and reports whether the phone is on it or moving to it.
        /// An ID of -1 returns false with no delay, and a phone already on the target returns true
        /// with no delay. Otherwise it disconnects, clears isConnection, enables the target and
        /// asks to connect to it, saves the configuration below API 26, and files a Wi-Fi network
        /// request. It then returns true and tells the caller to wait.
        /// </summary>
        bool ReConnectToNetwork (int targetNetwork, WifiManager wifiManager, out bool isNeedDelay)
        {
            bool isConnected = false;
            isNeedDelay = isConnected;

            if (targetNetwork != -1)
            {
                if (wifiManager.ConnectionInfo == null || wifiManager.ConnectionInfo.NetworkId != targetNetwork)
                {
                    wifiManager.Disconnect();
                    isConnection = false;
                    wifiManager.EnableNetwork(targetNetwork, true);

                    if ((int)Android.OS.Build.VERSION.SdkInt < 26)
                    {
                        wifiManager.SaveConfiguration();
                    }

                    NetworkRequest.Builder builder = new NetworkRequest.Builder();
                    builder.AddTransportType(TransportType.Wifi);
                    // The method returns right after filing the request and does not wait for the
                    // callback.
                    connectivityManager.RequestNetwork(builder.Build(), new BindNetworkCallBack());

                    isConnected = true;
                    isNeedDelay = isConnected;
                }
                else
                {
                    isConnected = true;
                }
            }

            return isConnected;
        }
    }
}
