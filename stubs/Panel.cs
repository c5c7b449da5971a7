// Stand-in for the alarm panels (devices, not their firmware): an HTTP server on ADDRESS:80 that
// answers for the panel whose access point the phone is joined to. GET / gives a form with its
// settings; GET /save.html stores them and answers an <h2>, or refuses an empty ssid or a
// non-numeric port or obj with the form again. Each request is printed.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class Panel : IDisposable
    {
        public static readonly string[] Fields = { "ssid", "pwd", "pcn", "port", "obj" };

        /// <summary>Each panel's settings, by the SSID of its access point.</summary>
        public readonly ConcurrentDictionary<string, Dictionary<string, string>> Settings = new ConcurrentDictionary<string, Dictionary<string, string>>();

        readonly TcpListener listener;

        public Panel(IPAddress address)
        {
            listener = new TcpListener(address, 80);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            new Thread(() =>
            {
                try { while (true) Serve(listener.AcceptTcpClient()); }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => listener.Stop();

        void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var reader = new StreamReader(stream);
                string target = reader.ReadLine()?.Split(' ')[1] ?? "/";
                while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                var query = target.Split('?').Skip(1).SelectMany(q => q.Split('&')).Select(p => p.Split('='))
                    .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p.ElementAtOrDefault(1)?.Replace('+', ' ') ?? ""));
                Host.Current?.Print("panel: GET " + target.Split('?')[0] + (query.Count > 0 ? " " + string.Join(" ", query.Select(q => q.Key + "=" + q.Value)) : ""));

                string ssid = Host.Current?.Wifi.Ssid(Host.Current.Wifi.ConnectionInfo.NetworkId) ?? "";
                var values = Settings.GetOrAdd(ssid, _ => Fields.ToDictionary(f => f, f => ""));
                bool saved = target.StartsWith("/save.html") && query.TryGetValue("ssid", out var name) && name != ""
                    && int.TryParse(query.TryGetValue("port", out var port) ? port : "", out _) && int.TryParse(query.TryGetValue("obj", out var obj) ? obj : "", out _);
                if (saved)
                    foreach (var field in Fields) values[field] = query.TryGetValue(field, out var value) ? value : "";

                string body = saved ? "<html><body><h2>Настройки сохранены</h2></body></html>"
                    : "<html><body><form action=\"save.html\">" + string.Concat(Fields.Select(f => "<input name=\"" + f + "\" value=\"" + WebUtility.HtmlEncode(values[f]) + "\">")) + "</form></body></html>";
                var content = Encoding.UTF8.GetBytes(body);
                var head = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(content, 0, content.Length);
            }
        }
    }
}
