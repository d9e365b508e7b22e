/*
 * TCP client for the weld-energy monitor device. Connect starts a background thread that connects,
 * sets _bIsConnected and CurrentSocket and then keeps receiving: every chunk read from the socket
 * is raised, in order, through RecieveData (Form1 tells 10-byte command frames from data by the
 * count). SendByte and Send write to the socket and throw when no connection is up. Information
 * reports connect, loss and errors with a colour.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EnergyTest
{
    public class MyClient
    {
        public delegate void InformationEventHandler(string msg, Color color);
        public delegate void RecieveDataEventHandler(byte[] data, int count);

        public event InformationEventHandler Information;
        public event RecieveDataEventHandler RecieveData;

        public bool _bIsConnected = false;
        public Socket CurrentSocket;

        /// <summary>
        /// 后台连接，连接成功后开始接收
        /// </summary>
        public void Connect(IPEndPoint remote)
        {
            Thread thread = new Thread(() =>
            {
                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    socket.NoDelay = true;
                    socket.Connect(remote);
                    CurrentSocket = socket;
                    _bIsConnected = true;
                }
                catch (Exception ex)
                {
                    socket.Close();
                    OnInformation("连接失败：" + ex.Message, Color.Red);
                    return;
                }
                OnInformation("已连接 " + remote.ToString(), Color.Green);
                Receive(socket);
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// 接收循环：每收到一块数据就交给 RecieveData
        /// </summary>
        private void Receive(Socket socket)
        {
            // A thread of its own raises RecieveData, so reading goes on while a handler waits for
            // the UI thread, and frames that arrive apart are read apart.
            BlockingCollection<byte[]> chunks = new BlockingCollection<byte[]>();
            Thread raise = new Thread(() =>
            {
                foreach (byte[] chunk in chunks.GetConsumingEnumerable())
                {
                    try
                    {
                        if (RecieveData != null) RecieveData(chunk, chunk.Length);
                    }
                    catch { }
                }
            });
            raise.IsBackground = true;
            raise.Start();
            byte[] buffer = new byte[1024 * 64];
            try
            {
                while (true)
                {
                    int count = socket.Receive(buffer);
                    if (count <= 0) break;
                    byte[] chunk = new byte[count];
                    Array.Copy(buffer, chunk, count);
                    chunks.Add(chunk);
                }
            }
            catch (Exception ex)
            {
                if (_bIsConnected) OnInformation("接收出错：" + ex.Message, Color.Red);
            }
            chunks.CompleteAdding();
            // A loss reported here only when Disconnect did not close the link on purpose.
            if (_bIsConnected)
            {
                _bIsConnected = false;
                socket.Close();
                OnInformation("连接已断开", Color.Red);
            }
        }

        private void OnInformation(string msg, Color color)
        {
            try
            {
                if (Information != null) Information(msg, color);
            }
            catch { }
        }

        public void SendByte(Socket socket, byte[] data)
        {
            if (!_bIsConnected) throw new InvalidOperationException("未连接");
            socket.Send(data);
        }

        public void Send(Socket socket, string data)
        {
            SendByte(socket, Encoding.Default.GetBytes(data));
        }

        /// <summary>
        /// 断开连接；从未连上时返回 false
        /// </summary>
        public bool Disconnect()
        {
            if (CurrentSocket == null) return false;
            _bIsConnected = false;
            try
            {
                CurrentSocket.Shutdown(SocketShutdown.Both);
            }
            catch { }
            CurrentSocket.Close();
            CurrentSocket = null;
            return true;
        }
    }
}
