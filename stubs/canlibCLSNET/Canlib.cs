// Stand-in for Kvaser CANlib's .NET library (canlibCLSNET) and a virtual CAN bus. There is no
// CAN interface here: the bus has two channels, 0 and 1, and channel N is a UDP socket bound to
// 127.0.0.1, port CANLIB_VIRTUAL_PORT + N (default 29000). A frame written on one channel is one
// datagram to the other: id (int32 little-endian), flag (int32 little-endian), then the data.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace canlibCLSNET
{
    public static class Canlib
    {
        public enum canStatus
        {
            canOK = 0,
            canERR_PARAM = -1,
            canERR_NOMSG = -2,
            canERR_NOTFOUND = -3,
            canERR_INVHANDLE = -10,
        }

        public const int canOPEN_ACCEPT_VIRTUAL = 0x20;
        public const int canOPEN_CAN_FD = 0x400;
        public const int canBITRATE_500K = -2;
        public const int canFD_BITRATE_500K_80P = -1000;
        public const int canMSG_RTR = 0x1;
        public const int canMSG_EXT = 0x4;
        public const int canMSG_ERROR_FRAME = 0x20;
        public const int canFDMSG_FDF = 0x10000;
        public const int canFDMSG_BRS = 0x20000;

        private class Channel
        {
            public Socket socket;
            public IPEndPoint other;
            public bool fd;
            public Stopwatch opened;
        }

        private static readonly List<Channel> channels = new List<Channel>();

        /// <summary>
        /// Does nothing in this stub; channels need no library setup first.
        /// </summary>
        public static void canInitializeLibrary()
        {
        }

        public static int canOpenChannel(int channel, int flags)
        {
            if ((channel != 0 && channel != 1) || (flags & canOPEN_ACCEPT_VIRTUAL) == 0)
                return (int)canStatus.canERR_NOTFOUND;
            string setting = Environment.GetEnvironmentVariable("CANLIB_VIRTUAL_PORT");
            int basePort = string.IsNullOrEmpty(setting) ? 29000 : int.Parse(setting);
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                socket.Bind(new IPEndPoint(IPAddress.Loopback, basePort + channel));
            }
            catch (SocketException)
            {
                socket.Dispose();
                return (int)canStatus.canERR_NOTFOUND;
            }
            lock (channels)
            {
                channels.Add(new Channel
                {
                    socket = socket,
                    other = new IPEndPoint(IPAddress.Loopback, basePort + 1 - channel),
                    fd = (flags & canOPEN_CAN_FD) != 0,
                    opened = Stopwatch.StartNew(),
                });
                return channels.Count - 1;
            }
        }

        private static Channel find(int handle)
        {
            lock (channels)
            {
                return handle >= 0 && handle < channels.Count ? channels[handle] : null;
            }
        }

        private static canStatus check(int handle)
        {
            return find(handle) == null ? canStatus.canERR_INVHANDLE : canStatus.canOK;
        }

        public static canStatus canSetBusParams(int handle, int freq, int tseg1, int tseg2, int sjw, int noSamp, int syncmode)
        {
            // All timing arguments are ignored; only the handle is checked.
            return check(handle);
        }

        public static canStatus canSetAcceptanceFilter(int handle, int code, int mask, int is_extended)
        {
            // No filter is applied here, so every datagram sent to the channel reaches
            // canReadWait.
            return check(handle);
        }

        public static canStatus canBusOn(int handle)
        {
            // Only the handle is checked. The stub has no bus-on state, so canWrite and
            // canReadWait work whether or not this was called.
            return check(handle);
        }

        public static canStatus canFlushReceiveQueue(int handle)
        {
            Channel ch = find(handle);
            if (ch == null)
                return canStatus.canERR_INVHANDLE;
            byte[] drop = new byte[8 + 64];
            while (ch.socket.Available > 0)
                ch.socket.Receive(drop);
            return canStatus.canOK;
        }

        public static canStatus canWrite(int handle, int id, byte[] msg, int dlc, int flag)
        {
            Channel ch = find(handle);
            if (ch == null)
                return canStatus.canERR_INVHANDLE;
            if (!ch.fd && ((flag & canFDMSG_FDF) != 0 || dlc > 8))
                return canStatus.canERR_PARAM;
            byte[] datagram = new byte[8 + dlc];
            BinaryPrimitives.WriteInt32LittleEndian(datagram.AsSpan(0), id);
            BinaryPrimitives.WriteInt32LittleEndian(datagram.AsSpan(4), flag);
            Array.Copy(msg, 0, datagram, 8, dlc);
            ch.socket.SendTo(datagram, ch.other);
            return canStatus.canOK;
        }

        public static canStatus canReadWait(int handle, out int id, byte[] msg, out int dlc, out int flag, out long time, long timeout)
        {
            id = 0;
            dlc = 0;
            flag = 0;
            time = 0;
            Channel ch = find(handle);
            if (ch == null)
                return canStatus.canERR_INVHANDLE;
            if (!ch.socket.Poll(TimeSpan.FromMilliseconds(timeout), SelectMode.SelectRead))
                return canStatus.canERR_NOMSG;
            byte[] datagram = new byte[8 + 64];
            int n = ch.socket.Receive(datagram);
            id = BinaryPrimitives.ReadInt32LittleEndian(datagram.AsSpan(0));
            flag = BinaryPrimitives.ReadInt32LittleEndian(datagram.AsSpan(4));
            dlc = n - 8;
            Array.Copy(datagram, 8, msg, 0, dlc);
            time = ch.opened.ElapsedMilliseconds;
            return canStatus.canOK;
        }
    }
}
