/*
 * Test host: starts Form1 as Program does, on a UI thread of its own, with the shipped Config.ini
 * and a new Energy.mdb in the program folder; answers message boxes (recording their texts) and save
 * dialogs, and reaches Form1's private handlers and controls. FakeDevice plays the device's side of
 * the TCP link.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using EnergyTest;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EnergyTest.Tests
{
    public sealed class FormHost : IDisposable
    {
        public Form1 Form;
        /// <summary>Every message box shown, as "caption|text".</summary>
        public readonly List<string> Shown = new List<string>();
        /// <summary>Answers for the next message boxes; OK when empty.</summary>
        public readonly Queue<DialogResult> Answers = new Queue<DialogResult>();
        /// <summary>The file name typed into the next save dialog; null cancels it.</summary>
        public string SaveAs;
        Thread thread;

        public static string Folder { get { return Application.StartupPath; } }
        public static string IniPath { get { return Path.Combine(Folder, "Config.ini"); } }

        /// <summary>
        /// Restores the shipped Config.ini with the given port (a closed one when 0), deletes
        /// Energy.mdb, runs prepare, then shows Form1 and waits until Form1_Load has run.
        /// </summary>
        public static FormHost Start(int port = 0, Action prepare = null)
        {
            string shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shipped");
            File.Copy(Path.Combine(shipped, "Config.ini"), IniPath, true);
            File.Copy(Path.Combine(shipped, "Energy.sql"), Path.Combine(Folder, "Energy.sql"), true);
            // the shared connection of an earlier form in this process still holds the old file
            if (_DatabaseEx.MyAccess.odcConnection != null) _DatabaseEx.MyAccess.odcConnection.Close();
            _DatabaseEx.MyAccess.odcConnection = null;
            File.Delete(Path.Combine(Folder, "Energy.mdb"));
            MyConfig.IniFilePath = IniPath;
            MyConfig.WritePrivateProfileString("端口", "端口号", (port == 0 ? ClosedPort() : port).ToString(), IniPath);
            if (prepare != null) prepare();

            FormHost host = new FormHost();
            ManualResetEvent ready = new ManualResetEvent(false);
            host.thread = new Thread(() =>
            {
                host.Form = new Form1();
                System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 50 };
                answer.Tick += (s, e) => host.Answer();
                answer.Start();
                host.Form.Shown += (s, e) => ready.Set();
                Application.Run(host.Form);
            });
            host.thread.SetApartmentState(ApartmentState.STA);
            host.thread.IsBackground = true;
            host.thread.Start();
            Assert.True(ready.WaitOne(60000), "Form1 did not open");
            return host;
        }

        static int ClosedPort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        void Answer()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                if (text != null)
                {
                    lock (Shown) Shown.Add(f.Text + "|" + text.GetValue(f));
                    f.DialogResult = Answers.Count > 0 ? Answers.Dequeue() : DialogResult.OK;
                }
                else if (f.GetType().Name == "DialogForm" && f.Visible)
                {
                    if (SaveAs == null) { f.CancelButton.PerformClick(); continue; }
                    ComboBox name = All(f).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown && c.GetType() == typeof(ComboBox));
                    name.Text = SaveAs;
                    SaveAs = null;
                    f.AcceptButton.PerformClick();
                }
            }
        }

        static IEnumerable<Control> All(Control c)
        {
            foreach (Control child in c.Controls)
            {
                yield return child;
                foreach (Control grand in All(child)) yield return grand;
            }
        }

        public void Ui(Action a) { Ui<object>(() => { a(); return null; }); }

        /// <summary>Runs f on the UI thread; a UI thread that does not answer fails the test.</summary>
        public T Ui<T>(Func<T> f)
        {
            if (!Form.InvokeRequired) return f();
            IAsyncResult r = Form.BeginInvoke(f);
            Assert.True(r.AsyncWaitHandle.WaitOne(30000), "the UI thread does not answer");
            return (T)Form.EndInvoke(r);
        }

        /// <summary>A private field of Form1 (a control, a buffer, a flag).</summary>
        public T Get<T>(string field)
        {
            return (T)typeof(Form1).GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(Form);
        }

        /// <summary>Runs a method of Form1, private ones too, on the UI thread.</summary>
        public object Call(string method, params object[] args)
        {
            MethodInfo m = typeof(Form1).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            return Ui(() => m.Invoke(Form, args));
        }

        /// <summary>
        /// Clicks a control as a user would, on whichever tab it sits (PerformClick skips controls
        /// on hidden tab pages, so the control's own OnClick raises its wired Click).
        /// </summary>
        public void Click(string control)
        {
            Control c = Get<Control>(control);
            Ui(() => Raise(c, "OnClick", EventArgs.Empty));
        }

        /// <summary>Raises a control's event through its protected On… method, so the wired handlers run.</summary>
        public static void Raise(Control c, string method, EventArgs e)
        {
            c.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });
        }

        /// <summary>Polls cond on the UI thread until it holds or the time is up.</summary>
        public bool WaitFor(Func<bool> cond, int ms = 8000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                if (Ui(cond)) return true;
                Thread.Sleep(50);
            }
            return false;
        }

        public bool WasShown(string part)
        {
            return WaitFor(() => { lock (Shown) return Shown.Any(s => s.Contains(part)); }, 4000);
        }

        public static string Ini(string section, string key)
        {
            string v;
            MyConfig.GetValue(section, key, out v);
            return v;
        }

        public void Dispose()
        {
            try { Form.BeginInvoke(new Action(Form.Close)); } catch { }
            thread.Join(10000);
        }
    }

    /// <summary>
    /// The device's side of the TCP link: accepts the program's connection on 127.0.0.1, records
    /// every 10-byte frame the program sends and sends frames or data back as single writes.
    /// </summary>
    public sealed class FakeDevice : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        Socket peer;
        readonly List<byte[]> received = new List<byte[]>();
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public FakeDevice()
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    peer = listener.AcceptSocket();
                    peer.NoDelay = true;
                    byte[] frame = new byte[10];
                    int got = 0, n;
                    while ((n = peer.Receive(frame, got, 10 - got, SocketFlags.None)) > 0)
                    {
                        got += n;
                        if (got < 10) continue;
                        lock (received) received.Add((byte[])frame.Clone());
                        got = 0;
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>A 10-byte frame: 0x55, the command, then the given bytes, zero-padded.</summary>
        public static byte[] Frame(byte cmd, params int[] rest)
        {
            byte[] f = new byte[10];
            f[0] = 0x55;
            f[1] = cmd;
            for (int i = 0; i < rest.Length; i++) f[i + 2] = (byte)rest[i];
            return f;
        }

        public void Send(byte[] bytes)
        {
            peer.Send(bytes);
            Thread.Sleep(150);
        }

        /// <summary>A weld: the header for the template and, on the program's request, each energy × 100 (polling interval) as big-endian int32.</summary>
        public void Weld(byte cmd, int template, params double[] energies) { Weld(cmd, template, null, energies); }

        /// <summary>A weld with the given frame sent between the program's request and the energies.</summary>
        public void Weld(byte cmd, int template, byte[] between, params double[] energies)
        {
            Send(Frame(cmd, 2, template, energies.Length, 0, 0, 0, 3, 0xE8));
            Xunit.Assert.NotNull(Next(cmd));
            if (between != null) Send(between);
            Send(energies.SelectMany(e => BitConverter.GetBytes((int)(e * 100)).Reverse()).ToArray());
        }

        /// <summary>Forgets the frames received so far.</summary>
        public void Clear()
        {
            lock (received) received.Clear();
        }

        /// <summary>The oldest frame with this command byte not yet taken, or null after ms.</summary>
        public byte[] Next(byte cmd, int ms = 8000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                lock (received)
                {
                    byte[] f = received.FirstOrDefault(r => r[1] == cmd);
                    if (f != null)
                    {
                        received.Remove(f);
                        return f;
                    }
                }
                Thread.Sleep(20);
            }
            return null;
        }

        public void Dispose()
        {
            listener.Stop();
            if (peer != null) peer.Close();
        }
    }
}
