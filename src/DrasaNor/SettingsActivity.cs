/*
 * Settings screen that edits two values in the default shared preferences: the send port ("Port")
 * and the save-last-values switch ("SaveLastValue"). OnCreate loads the stored values into the
 * controls, falling back to the DefaultPort string resource. OnPause writes them back. Because the
 * save happens on pause, edits are kept however the user leaves the screen, with no explicit save
 * button. The action bar up button simply finishes the activity, which triggers OnPause.
 */
using System;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Net;
using Android.Locations;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Preferences;
using System.Net.Sockets;
using Android.Util;
using Android.Net.Wifi;
using Android.Support.V4.Content;
using Android.Support.V4.App;
using Android.Animation;
using Java.Interop;
using static Android.Provider.Telephony;
using Android.Text;
using AngleSharp;
using AngleSharp.Dom;
using Android.Text.Method;

namespace DrasaNor
{
    [Activity(Label = "Настройки")]
    public class SettingsActivity : Activity
    {
        /// <summary>
        /// This field is set in OnCreate and reused by OnPause, so OnCreate must run first.
        /// </summary>
        ISharedPreferences settings;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.Settings);

            // Получаем ActionBar для данного Activity
            ActionBar bar = this.ActionBar;
            //Цвет заголовка
            bar.SetBackgroundDrawable(new ColorDrawable(new Android.Graphics.Color(92, 104, 148)));

            // Устанавливаем отображение кнопки возврата 
            bar.SetDisplayHomeAsUpEnabled(true);
            SetTitle(Resource.String.Settings);

            settings = PreferenceManager.GetDefaultSharedPreferences(Application.Context);

            // Порт
            int port = settings.GetInt("Port", Convert.ToInt32(GetString(Resource.String.DefaultPort)));
            // The DefaultPort resource must hold digits, or Convert.ToInt32 throws here and in
            // OnPause.
            EditText txtPort = (EditText)FindViewById(Resource.Id.txtPort);
            txtPort.Text = port.ToString();

            // Сохранять последние значения
            Switch chkSaveLastValues = (Switch)FindViewById(Resource.Id.chkSaveLastValues);
            bool saveLastValues = settings.GetBoolean("SaveLastValue", false);
            chkSaveLastValues.Checked = saveLastValues;
        }

        protected override void OnPause()
        {
            base.OnPause();

            ISharedPreferencesEditor editor = settings.Edit();

            // Порт для отправки данных
            EditText txtPort = (EditText)FindViewById(Resource.Id.txtPort);
            int port = Convert.ToInt32(GetString(Resource.String.DefaultPort));
            // TryParse overwrites port with 0 when parsing fails, which discards the default set
            // above.
            int.TryParse(txtPort.Text, out port);
            // Restores the default for empty, non-numeric or "0" input. For example, "abc" gives 0
            // and then the default, while "8080" is stored as 8080. Negative numbers are not
            // caught and are saved as entered.
            if (port == 0) port = Convert.ToInt32(GetString(Resource.String.DefaultPort));
            editor.PutInt("Port", port);

            // Сохранять последние значения
            Switch chkSaveLastValues = (Switch)FindViewById(Resource.Id.chkSaveLastValues);
            editor.PutBoolean("SaveLastValue", chkSaveLastValues.Checked);
            // Apply commits to memory at once and writes to disk asynchronously.
            editor.Apply();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                // Нажали кнопку "Назад"
                case Android.Resource.Id.Home:
                    this.Finish();
                    return true;
            }
            return base.OnOptionsItemSelected(item);
        }
    }
}
