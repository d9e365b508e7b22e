/*
 * Device stand-in: a console program that plays the laser-weld energy monitor on the other end of
 * EnergyTest's TCP link, because the real device can't be had here. It listens on 127.0.0.1 at the
 * port given on its command line (default: the port in src/Config.ini) and talks in the program's
 * 10-byte frames (byte 0 = 0x55, byte 1 = command).
 *
 * It keeps the state that the program's commands set — work mode (0x01), sample interval (0x03),
 * polling interval (0x20), calibration table (0x0E header and ten 0x0F rows), counters (0x06 clears
 * them) — plus the template number, threshold, cycle time and version that the tester sets on
 * standard input, and answers from that state: 0x0C work mode, 0x07 status, 0x0A counters,
 * 0x0D version, 0x01/0x02/0x03 acknowledgements. From standard input the tester makes welds, scope
 * traces, NGs and alarm resets (type "help"). Every frame goes out as its own write, with TCP
 * NoDelay and a short pause after it, so that the program receives each frame as a chunk of its own.
 *
 * Run: dotnet run --project stubs/Device -- [port]
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Device
{
    class Program
    {
        static readonly object locker = new object();
        static Socket current;

        // state set by the program's commands
        static int mode = 0;                 // 0 监测, 1 示教, 2 不监测, 3 示波器
        static int sampleInterval = 1;
        static int pollingInterval = 100;
        static int[] calPower = new int[10];
        static int[] calCoef = new int[10];
        static int production = 0;
        static int ng = 0;

        // state set by the tester
        static int template = 1;
        static int threshold = 5;
        static int cycleTime = 1000;
        static int version = 1;

        // device status: a weld waiting to be fetched, an NG not yet cleared
        static bool running = false;
        static bool ngAlarm = false;
        static byte[] pendingWeld = null;
        static byte[] pendingScope = null;

        static void Main(string[] args)
        {
            string ini = Path.Combine(AppContext.BaseDirectory, "Config.ini");
            int port = ReadIni(ini, "端口", "端口号", 8000);
            pollingInterval = ReadIni(ini, "查询", "间隔", pollingInterval);
            threshold = ReadIni(ini, "阈值", "上阈值", threshold);
            if (args.Length > 0) port = int.Parse(args[0]);

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine(string.Format("device stand-in listening on 127.0.0.1:{0} (type help)", port));

            Thread accept = new Thread(() =>
            {
                while (true)
                {
                    Socket s = listener.AcceptSocket();
                    s.NoDelay = true;
                    lock (locker) current = s;
                    Console.WriteLine("connected: " + s.RemoteEndPoint);
                    Serve(s);
                    lock (locker) { if (current == s) current = null; }
                    Console.WriteLine("disconnected");
                }
            });
            accept.IsBackground = true;
            accept.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    if (!Command(line.Trim())) break;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.Message + " (type help)");
                }
            }
        }

        static int ReadIni(string path, string section, string key, int fallback)
        {
            if (!File.Exists(path)) return fallback;
            string cur = null;
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                string l = raw.Trim();
                if (l.StartsWith("[") && l.EndsWith("]")) cur = l.Substring(1, l.Length - 2);
                else if (cur == section && l.StartsWith(key + "="))
                {
                    int v;
                    if (int.TryParse(l.Substring(key.Length + 1).Trim(), out v)) return v;
                }
            }
            return fallback;
        }

        #region 程序 → 设备

        static void Serve(Socket s)
        {
            byte[] f = new byte[10];
            try
            {
                while (true)
                {
                    int got = 0;
                    while (got < 10)
                    {
                        int n = s.Receive(f, got, 10 - got, SocketFlags.None);
                        if (n <= 0) return;
                        got += n;
                    }
                    Console.WriteLine("recv " + Hex(f, 10));
                    Handle(f);
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            finally { s.Close(); }
        }

        static void Handle(byte[] f)
        {
            if (f[0] != 0x55) { Console.WriteLine("  not a frame (byte 0 is not 0x55)"); return; }
            byte[] r = new byte[10];
            r[0] = 0x55;
            r[1] = f[1];
            switch (f[1])
            {
                case 0x01:
                    mode = f[5] == 0x00 ? 0 : f[5] == 0x01 ? 1 : f[5] == 0x10 ? 2 : f[5] == 0x11 ? 3 : mode;
                    Console.WriteLine("  work mode set: " + ModeName(mode));
                    r[2] = 1;
                    r[5] = f[5];
                    Send(r);
                    break;
                case 0x02:
                    ngAlarm = false;
                    Console.WriteLine("  alarm cleared");
                    r[2] = 1;
                    Send(r);
                    break;
                case 0x03:
                    sampleInterval = (f[2] << 24) + (f[3] << 16) + (f[4] << 8) + f[5];
                    Console.WriteLine("  sample interval set: " + sampleInterval);
                    Array.Copy(f, 2, r, 2, 4);
                    Send(r);
                    break;
                case 0x04:
                    Console.WriteLine("  command 0x04 (byte 2 = " + f[2] + ")");
                    break;
                case 0x06:
                    production = 0;
                    ng = 0;
                    Console.WriteLine("  counters cleared");
                    break;
                case 0x07:
                    r[3] = (byte)(running || ngAlarm ? 1 : 0);
                    Send(r);
                    break;
                case 0x0A:
                    // NG count, big-endian 16-bit in bytes 4 and 5
                    r[4] = (byte)(ng >> 8);
                    r[5] = (byte)ng;
                    Put32(r, 6, production);
                    Send(r);
                    break;
                case 0x0C:
                    r[3] = (byte)mode;
                    r[4] = (byte)template;
                    r[5] = (byte)threshold;
                    r[6] = (byte)(sampleInterval >> 8);
                    r[7] = (byte)sampleInterval;
                    Send(r);
                    break;
                case 0x0D:
                    r[3] = (byte)version;
                    Send(r);
                    break;
                case 0x0E:
                    calPower = new int[10];
                    calCoef = new int[10];
                    Console.WriteLine("  calibration table follows");
                    break;
                case 0x0F:
                    int row = f[3];
                    if (row >= 1 && row <= 10)
                    {
                        calPower[row - 1] = (f[4] << 8) + f[5];
                        calCoef[row - 1] = (f[6] << 8) + f[7];
                    }
                    if (row == 10) PrintTable();
                    break;
                case 0x10:
                case 0x11:
                    if (pendingWeld == null) { Console.WriteLine("  no weld waiting"); break; }
                    byte[] weld = pendingWeld;
                    pendingWeld = null;
                    Send(weld);
                    running = false;
                    Console.WriteLine(string.Format("  sent {0} energies", weld.Length / 4));
                    break;
                case 0x12:
                    if (pendingScope == null) { Console.WriteLine("  no trace waiting"); break; }
                    byte[] scope = pendingScope;
                    pendingScope = null;
                    Send(scope);
                    Console.WriteLine(string.Format("  sent {0} waveform bytes", scope.Length));
                    break;
                case 0x20:
                    pollingInterval = (f[3] << 16) + (f[4] << 8) + f[5];
                    Console.WriteLine("  polling interval set: " + pollingInterval);
                    break;
                default:
                    Console.WriteLine(string.Format("  unknown command 0x{0:X2}", f[1]));
                    break;
            }
        }

        static void PrintTable()
        {
            Console.WriteLine("  calibration table received:");
            for (int i = 0; i < 10; i++)
                Console.WriteLine(string.Format("    {0,2}: power {1,8:0.###}  coefficient {2:0.000}", i + 1, calPower[i] / 16.0, calCoef[i] / 1024.0));
        }

        #endregion

        #region 设备 → 程序

        static void Send(byte[] data)
        {
            lock (locker)
            {
                if (current == null) { Console.WriteLine("  (no program connected)"); return; }
                current.Send(data);
                Console.WriteLine("send " + Hex(data, Math.Min(data.Length, 40)) + (data.Length > 40 ? " ..." : ""));
                Thread.Sleep(30);
            }
        }

        static bool Command(string line)
        {
            string[] w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return true;
            switch (w[0].ToLowerInvariant())
            {
                case "help":
                    Console.WriteLine("weld E1 [E2 ...]   a weld with these point energies (header 0x11, 0x10 in teach mode; payload on request)");
                    Console.WriteLine("scope N AMP        a scope trace of N points (N >= 4, not 10), amplitude AMP (0x12 header; waveform on request)");
                    Console.WriteLine("ng                 an NG: counts it and reports status 1 until the alarm is cleared");
                    Console.WriteLine("reset              alarm reset: sends 0x55 0x00");
                    Console.WriteLine("template N | threshold N | ct MS | version N   set the device's template, threshold, cycle time, version");
                    Console.WriteLine("state              print the device's state");
                    Console.WriteLine("quit");
                    break;
                case "weld":
                    {
                        int n = w.Length - 1;
                        if (n == 0) { Console.WriteLine("weld needs at least one energy"); break; }
                        byte[] payload = new byte[n * 4];
                        for (int i = 0; i < n; i++)
                        {
                            Put32(payload, i * 4, (int)Math.Round(double.Parse(w[i + 1], System.Globalization.CultureInfo.InvariantCulture) * pollingInterval));
                        }
                        pendingWeld = payload;
                        running = true;
                        production++;
                        byte[] h = new byte[10];
                        h[0] = 0x55;
                        h[1] = (byte)(mode == 1 ? 0x10 : 0x11);
                        h[2] = 2;
                        h[3] = (byte)template;
                        h[4] = (byte)n;
                        Put32(h, 6, cycleTime);
                        Send(h);
                    }
                    break;
                case "scope":
                    {
                        int n = int.Parse(w[1]);
                        double amp = double.Parse(w[2], System.Globalization.CultureInfo.InvariantCulture);
                        // a half-sine pulse of N bytes whose peak is the amplitude (at most 255)
                        byte[] wave = new byte[n];
                        for (int i = 0; i < n; i++)
                            wave[i] = (byte)Math.Round(Math.Min(255, amp) * Math.Sin(Math.PI * i / Math.Max(1, n - 1)));
                        pendingScope = wave;
                        int a = (int)Math.Round(amp * pollingInterval);
                        byte[] h = new byte[10];
                        h[0] = 0x55;
                        h[1] = 0x12;
                        h[2] = 1;
                        h[3] = (byte)template;
                        h[4] = (byte)(n >> 8);
                        h[5] = (byte)n;
                        Put32(h, 6, a);
                        Send(h);
                    }
                    break;
                case "ng":
                    ng++;
                    ngAlarm = true;
                    Console.WriteLine("NG count " + ng);
                    break;
                case "reset":
                    ngAlarm = false;
                    Send(new byte[] { 0x55, 0x00, 0, 0, 0, 0, 0, 0, 0, 0 });
                    break;
                case "template": template = int.Parse(w[1]); break;
                case "threshold": threshold = int.Parse(w[1]); break;
                case "ct": cycleTime = int.Parse(w[1]); break;
                case "version": version = int.Parse(w[1]); break;
                case "state":
                    Console.WriteLine(string.Format("mode {0} ({1}), template {2}, threshold {3}, sample interval {4}, polling interval {5}, cycle time {6} ms, version {7}",
                        mode, ModeName(mode), template, threshold, sampleInterval, pollingInterval, cycleTime, version));
                    Console.WriteLine(string.Format("production {0}, NG {1}, status {2}", production, ng, running || ngAlarm ? 1 : 0));
                    PrintTable();
                    break;
                case "quit":
                    return false;
                default:
                    Console.WriteLine("unknown command (type help)");
                    break;
            }
            return true;
        }

        #endregion

        static string ModeName(int m)
        {
            return m == 0 ? "监测" : m == 1 ? "示教" : m == 2 ? "不监测" : "示波器";
        }

        /// <summary>Writes v at b[at..at+3], most significant byte first, as the program reads it.</summary>
        static void Put32(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }

        static string Hex(byte[] b, int n)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < n; i++) sb.Append(b[i].ToString("X2")).Append(i + 1 < n ? " " : "");
            return sb.ToString();
        }
    }
}
