// Stand-in for FTDI's D2XX .NET library (FTD2XX_NET). There is no FTDI device here: device index
// i is the serial port named by the environment variable FTDI_DEVICE_<i> (default /dev/ttyUSB<i>),
// driven through System.IO.Ports.SerialPort.
using System;
using System.IO.Ports;
using System.Threading;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
        }

        // The stand-in's own numbering, chosen to match System.IO.Ports' StopBits, Parity and
        // Handshake values.
        public class FT_STOP_BITS
        {
            /// <summary>
            /// Here 1 (StopBits.One), whereas FTD2XX_NET's FT_STOP_BITS_1 is 0.
            /// </summary>
            public const byte FT_STOP_BITS_1 = (byte)StopBits.One;
        }

        public class FT_PARITY
        {
            public const byte FT_PARITY_NONE = (byte)Parity.None;
        }

        public class FT_FLOW_CONTROL
        {
            public const ushort FT_FLOW_NONE = (ushort)Handshake.None;
        }

        public class FT_EVENTS
        {
            public const uint FT_EVENT_RXCHAR = 0x1;
        }

        public class FT_PURGE
        {
            public const uint FT_PURGE_RX = 0x1;
            public const uint FT_PURGE_TX = 0x2;
        }

        public class FT_EXCEPTION : Exception
        {
            public FT_EXCEPTION(string message) : base(message)
            {
            }
        }

        private SerialPort _port;

        private FT_STATUS apply(Action action)
        {
            if (_port == null || !_port.IsOpen)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            try
            {
                action();
                return FT_STATUS.FT_OK;
            }
            catch (TimeoutException)
            {
                // What timed out moved no bytes; the caller sees the count it was given.
                return FT_STATUS.FT_OK;
            }
            catch (Exception)
            {
                return FT_STATUS.FT_IO_ERROR;
            }
        }

        public FT_STATUS OpenByIndex(uint index)
        {
            string name = Environment.GetEnvironmentVariable("FTDI_DEVICE_" + index);
            if (string.IsNullOrEmpty(name))
                name = "/dev/ttyUSB" + index;
            SerialPort port = new SerialPort(name);
            try
            {
                port.Open();
            }
            catch (Exception)
            {
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
            _port = port;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetLatency(byte latency)
        {
            // The latency argument is ignored, and the call only checks that the port is open. The
            // real library sets the device's latency timer.
            return apply(() => { });
        }

        public FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout)
        {
            return apply(() => { _port.ReadTimeout = (int)readTimeout; _port.WriteTimeout = (int)writeTimeout; });
        }

        public FT_STATUS SetBaudRate(uint baudRate)
        {
            return apply(() => _port.BaudRate = (int)baudRate);
        }

        public FT_STATUS SetDataCharacteristics(byte dataBits, byte stopBits, byte parity)
        {
            return apply(() => { _port.DataBits = dataBits; _port.StopBits = (StopBits)stopBits; _port.Parity = (Parity)parity; });
        }

        public FT_STATUS SetFlowControl(ushort flowControl, byte xon, byte xoff)
        {
            // xon and xoff are ignored here. The real library uses them as the XON/XOFF
            // characters.
            return apply(() => _port.Handshake = (Handshake)flowControl);
        }

        public FT_STATUS SetDTR(bool enable)
        {
            return apply(() => _port.DtrEnable = enable);
        }

        public FT_STATUS SetEventNotification(uint eventMask, EventWaitHandle eventHandle)
        {
            return apply(() =>
            {
                if ((eventMask & FT_EVENTS.FT_EVENT_RXCHAR) != 0)
                    _port.DataReceived += (sender, e) => eventHandle.Set();
            });
        }

        public FT_STATUS Purge(uint purgeMask)
        {
            return apply(() =>
            {
                if ((purgeMask & FT_PURGE.FT_PURGE_RX) != 0)
                    _port.DiscardInBuffer();
                if ((purgeMask & FT_PURGE.FT_PURGE_TX) != 0)
                    _port.DiscardOutBuffer();
            });
        }

        public FT_STATUS GetRxBytesAvailable(ref uint rxBytes)
        {
            uint available = 0;
            FT_STATUS status = apply(() => available = (uint)_port.BytesToRead);
            rxBytes = available;
            return status;
        }

        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            uint done = 0;
            FT_STATUS status = apply(() => done = (uint)_port.Read(dataBuffer, 0, (int)numBytesToRead));
            numBytesRead = done;
            return status;
        }

        public FT_STATUS Write(string dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            uint done = 0;
            FT_STATUS status = apply(() => { _port.Write(dataBuffer.Substring(0, numBytesToWrite)); done = (uint)numBytesToWrite; });
            numBytesWritten = done;
            return status;
        }
    }
}
