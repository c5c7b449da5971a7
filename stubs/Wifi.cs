// Stand-in for the phone's Wi-Fi radio and Android.Net (not Android's code): the access points in
// the air come from the host; joining one makes the panel's address the network's DHCP server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Java.Util;
using Stubs;

namespace Android.Net
{
    public enum WifiState { Disabling = 0, Disabled = 1, Enabling = 2, Enabled = 3, Unknown = 4 }

    public enum TransportType { Wifi = 1 }

    public class Uri
    {
        readonly string text;
        Uri(string text) { this.text = text; }
        public static Uri Parse(string uriString) => new Uri(uriString);
        public override string ToString() => text;
    }

    public class Network
    {
        public Network(int netId) { NetId = netId; }
        public int NetId { get; }
    }

    public class NetworkRequest
    {
        public class Builder
        {
            /// <summary>
            /// The transport type is ignored here, whereas Android puts it into the request.
            /// </summary>
            public Builder AddTransportType(TransportType transportType) => this;
            public NetworkRequest Build() => new NetworkRequest();
        }
    }

    public class ConnectivityManager
    {
        readonly List<NetworkCallback> callbacks = new List<NetworkCallback>();

        /// <summary>The network the process's sockets are bound to; null for the default.</summary>
        public Network BoundNetwork { get; private set; }

        public bool BindProcessToNetwork(Network network)
        {
            BoundNetwork = network;
            Host.Current.Print(network == null ? "process unbound from its network" : "process bound to network " + Host.Current.Wifi.Ssid(network.NetId));
            return true;
        }

        public static bool SetProcessDefaultNetwork(Network network) => Host.Current.Connectivity.BindProcessToNetwork(network);

        public void RequestNetwork(NetworkRequest request, NetworkCallback networkCallback)
        {
            lock (callbacks) callbacks.Add(networkCallback);
            Deliver();
        }

        public void UnregisterNetworkCallback(NetworkCallback networkCallback)
        {
            lock (callbacks) callbacks.Remove(networkCallback);
        }

        /// <summary>Once Wi-Fi is connected, each waiting callback hears of it on a thread of its own.</summary>
        internal void Deliver()
        {
            int netId = Host.Current.Wifi.ConnectionInfo.NetworkId;
            if (netId == -1) return;
            List<NetworkCallback> waiting;
            // Here a callback hears of the network at most once and is then dropped; on Android it
            // stays registered until UnregisterNetworkCallback and can hear of later networks.
            lock (callbacks) { waiting = callbacks.ToList(); callbacks.Clear(); }
            foreach (var callback in waiting) Task.Run(() => callback.OnAvailable(new Network(netId)));
        }

        public class NetworkCallback
        {
            public virtual void OnAvailable(Network network) { }
        }
    }
}

namespace Android.Net.Wifi
{
    public enum WifiStatus { Current = 0, Disabled = 1, Enabled = 2 }
    public enum ProtocolType { Wpa = 0, Rsn = 1 }
    public enum KeyManagementType { None = 0, WpaPsk = 1 }
    public enum PairwiseCipherType { None = 0, Tkip = 1, Ccmp = 2 }
    public enum GroupCipherType { Wep40 = 0, Wep104 = 1, Tkip = 2, Ccmp = 3 }

    public class ScanResult
    {
        public string Ssid { get; set; }
        public int Frequency { get; set; }
    }

    public class WifiInfo
    {
        public int NetworkId { get; internal set; }
    }

    public class DhcpInfo
    {
        /// <summary>IPv4, first octet in the low byte.</summary>
        public int ServerAddress { get; internal set; }
    }

    public class WifiConfiguration
    {
        public string Ssid { get; set; }
        public int NetworkId { get; internal set; }
        public WifiStatus StatusField { get; set; }
        public int Priority { get; set; }
        public string PreSharedKey { get; set; }
        public BitSet AllowedProtocols { get; } = new BitSet();
        public BitSet AllowedKeyManagement { get; } = new BitSet();
        public BitSet AllowedPairwiseCiphers { get; } = new BitSet();
        public BitSet AllowedGroupCiphers { get; } = new BitSet();
    }

    public class WifiManager
    {
        public const string ScanResultsAvailableAction = "android.net.wifi.SCAN_RESULTS";

        readonly List<WifiConfiguration> configured = new List<WifiConfiguration>();
        List<ScanResult> air = new List<ScanResult>();
        WifiState state = WifiState.Enabled;
        int connected = -1;

        bool enabled => state == WifiState.Enabled;
        public bool IsWifiEnabled => enabled;
        public WifiState WifiState => state;
        public WifiInfo ConnectionInfo => new WifiInfo { NetworkId = connected };
        public DhcpInfo DhcpInfo => new DhcpInfo { ServerAddress = connected == -1 ? 0 : BitConverter.ToInt32(Host.Current.PanelAddress.GetAddressBytes(), 0) };

        /// <summary>Empty while Wi-Fi is off or no location permission is granted.</summary>
        public IList<ScanResult> ScanResults
        {
            get { lock (this) return enabled && Host.Current.LocationGranted ? air.ToList() : new List<ScanResult>(); }
        }

        public IList<WifiConfiguration> ConfiguredNetworks
        {
            get { lock (this) return configured.ToList(); }
        }

        internal string Ssid(int netId)
        {
            lock (this) return configured.FirstOrDefault(c => c.NetworkId == netId)?.Ssid.Trim('"');
        }

        /// <summary>Off at once; on half a second later, as the radio takes a moment to come up.</summary>
        public bool SetWifiEnabled(bool enabled)
        {
            lock (this)
            {
                if (!enabled)
                {
                    Disconnect();
                    state = WifiState.Disabled;
                    Host.Current.Print("Wi-Fi off");
                }
                else if (state == WifiState.Disabled)
                {
                    state = WifiState.Enabling;
                    Task.Delay(500).ContinueWith(_ => CameUp());
                }
            }
            return true;
        }

        void CameUp()
        {
            lock (this)
            {
                if (state != WifiState.Enabling) return;
                state = WifiState.Enabled;
            }
            Host.Current.Print("Wi-Fi on");
        }

        public bool StartScan()
        {
            // Here the results broadcast is sent at once; Android sends it later, when the scan
            // completes.
            if (!enabled) return false;
            Host.Current.Broadcast(ScanResultsAvailableAction);
            return true;
        }

        /// <summary>A new network id, or -1 when that SSID is configured already.</summary>
        public int AddNetwork(WifiConfiguration config)
        {
            lock (this)
            {
                if (configured.Any(c => c.Ssid == config.Ssid)) return -1;
                config.NetworkId = configured.Count;
                configured.Add(config);
                return config.NetworkId;
            }
        }

        /// <summary>Connects when the network's SSID is in the air.</summary>
        public bool EnableNetwork(int netId, bool attemptConnect)
        {
            var ssid = Ssid(netId);
            if (ssid == null) return false;
            lock (this)
            {
                // attemptConnect is ignored here. True is still returned when Wi-Fi is off or the
                // SSID is not in the air, without connecting.
                if (!enabled || !air.Any(a => a.Ssid == ssid)) return true;
                connected = netId;
            }
            Host.Current.Print("Wi-Fi connected to " + ssid);
            Host.Current.Connectivity.Deliver();
            return true;
        }

        public bool Disconnect()
        {
            lock (this)
            {
                if (connected == -1) return true;
                Host.Current.Print("Wi-Fi disconnected from " + Ssid(connected));
                connected = -1;
            }
            return true;
        }

        public bool SaveConfiguration() => true;

        internal void SetAir(IEnumerable<ScanResult> accessPoints)
        {
            lock (this)
            {
                air = accessPoints.ToList();
                if (!air.Any(a => a.Ssid == Ssid(connected))) Disconnect();
            }
        }
    }
}
