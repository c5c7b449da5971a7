/*
 * Binds the whole app process to the first network reported available, so sockets opened later go
 * through that network rather than the system default. It then sets the connection flag shared
 * through PatternActivity and unregisters itself.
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
    public class BindNetworkCallBack : ConnectivityManager.NetworkCallback
    {
        public override void OnAvailable(Android.Net.Network network)
        {
            // Any exception from binding is swallowed. In that case isConnection keeps its
            // previous value, but the callback is still unregistered below.
            try
            {
                //Строим с апи
                if ((int)Build.VERSION.SdkInt >= 23)
                {
                    // API 23 and above use the instance method BindProcessToNetwork; older
                    // versions use the static SetProcessDefaultNetwork.
                    PatternActivity.connectivityManager.BindProcessToNetwork(network);
                }
                else
                {
                    ConnectivityManager.SetProcessDefaultNetwork(network);
                }
                PatternActivity.isConnection = true;
            }
            catch (Exception) { }
            // This runs whether or not binding succeeded, so no later network events reach this
            // callback.
            PatternActivity.connectivityManager.UnregisterNetworkCallback(this);
        }

      
    }
}
