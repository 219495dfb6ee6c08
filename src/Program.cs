/*
 * Bridges a Kvaser CANlib channel to an FTDI or serial link that carries CAN frames as
 * '\r'-terminated ASCII lines, in both directions. Main reads the arguments, opens the CAN channel
 * at 500 kbit/s (CAN FD if asked), opens the serial side, then starts TransmitThread, which reads
 * CAN frames, formats them with msgToStrmsg and writes them to the link. The main thread loops
 * forever, reading text from the link, decoding it with parsePacket and writing each decoded frame
 * to CAN. Both threads share _canHandler and the port objects, so the port is opened before the
 * thread starts. Any failing status is turned into an exception.
 */
using FTD2XX_NET;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace KvaserFvaserBridge
{
    public enum comPortUse
    {
        useFtdi = 0,
        useSerial = 1,
        useTcp = 2,
    }
    class Program
    {
        /// <summary>
        /// Number of hex digits for a standard (11-bit) and an extended (29-bit) identifier in the
        /// text format.
        /// </summary>
        private const int SLCAN_STD_ID_LEN = 3;
        private const int SLCAN_EXT_ID_LEN = 8;
        /// <summary>
        /// A byte count, not a DLC code: the largest CAN FD payload, which the text format encodes
        /// as the DLC digit 'F'.
        /// </summary>
        private const int CAN_MAX_DLC = 64;

        private const int SERIAL_BAUD_RATE = 4000000;
        private const int SERIAL_LATENCY_MS = 2;
        private const int SERIAL_WRITE_TIMEOUT = 50;
        private const int SERIAL_READ_TIMEOUT= 50;
        private const int SERIAL_DATABITS = 8;

        /// <summary>
        /// Stays -1 until canOpenChannel succeeds; both threads then use the same handle.
        /// </summary>
        private static int _canHandler = -1;
        private static FTDI _ftdi = new FTDI();
        private static SerialPort _serialPort= new SerialPort();
        /// <summary>
        /// Kept as FTDI when fewer than three arguments are given.
        /// </summary>
        private static comPortUse port = comPortUse.useFtdi;

        private static bool isFD = false;
        private static Thread _transmitThread;
        /// <summary>
        /// Created signaled, so the first WaitOne returns at once; after that the FTDI driver sets
        /// it when bytes arrive.
        /// </summary>
        static AutoResetEvent dataReceivedEvent = new AutoResetEvent(true);

        /// <summary>
        /// Receive buffer for the FTDI path only; it carries partial lines over from one
        /// ExecuteReadFtdi call to the next. TransmitThread declares its own local buf, so it never
        /// touches this one.
        /// </summary>
        private static List<char> buf = new List<char>();

        static void Main(string[] args)
        {
            // Defaults used when fewer than three arguments are given: FTDI device 1 and CAN
            // channel 0.
            int ftdi_no = 1;
            int can_no = 0;
            string comport="";
            // Expected arguments: "t" or "s", then an FTDI index or a COM port name, then a CAN
            // channel index, then an optional "fd".
            if (args.Length > 2)
            {
                switch(args[0])
                {
                    case "t":
                        port = comPortUse.useFtdi;
                        break;
                    case "s" :
                        port = comPortUse.useSerial;
                        break;
                    default :
                        throw new Exception("invalid selection comport");
                }
                switch (port)
                {
                    case comPortUse.useFtdi :
                        ftdi_no = int.Parse(args[1]);
                        break;
                    case comPortUse.useSerial :
                        comport = args[1];
                        break;
                }
                can_no  = int.Parse(args[2]);
            }
            if (args.Length > 3)
            {
                // Any fourth argument other than exactly "fd" leaves the bridge in classic CAN
                // mode.
                isFD = args[3] == "fd";
            }            
            Console.WriteLine("Kvaser <--> FVaser Bridge");
            switch (port)
            {
                case comPortUse.useFtdi:
                    Console.WriteLine("FTDI Channel Index : {0}", ftdi_no);
                    break;
                case comPortUse.useSerial:
                    Console.WriteLine("Serial Port Comport {0}", comport);
                    break;
            }
            Console.WriteLine("CAN Channel Index : {0}", can_no);
            if (isFD)
                Console.WriteLine("CAN FD interface");
            else
                Console.WriteLine("CAN 2.0 interface");
            canlibCLSNET.Canlib.canStatus stat;
            
            canlibCLSNET.Canlib.canInitializeLibrary();
            // canOPEN_ACCEPT_VIRTUAL lets the channel index refer to a Kvaser virtual channel as
            // well as to hardware.
            if (isFD)
                _canHandler = canlibCLSNET.Canlib.canOpenChannel(can_no,canlibCLSNET.Canlib.canOPEN_ACCEPT_VIRTUAL| canlibCLSNET.Canlib.canOPEN_CAN_FD);
            else
                _canHandler = canlibCLSNET.Canlib.canOpenChannel(can_no, canlibCLSNET.Canlib.canOPEN_ACCEPT_VIRTUAL);
            if (_canHandler < 0)
            {
                string str = string.Format("Failed to open CAN Channel : {0}, Handler : {1} , exit..", can_no, _canHandler);
                throw new Exception(str);
            }
            
            // Both modes use a 500 kbit/s predefined rate; the trailing zeros are passed as the
            // remaining timing arguments.
            if (isFD)
                stat = canlibCLSNET.Canlib.canSetBusParams(_canHandler, canlibCLSNET.Canlib.canFD_BITRATE_500K_80P, 0, 0, 0, 0, 0);
            else
                stat = canlibCLSNET.Canlib.canSetBusParams(_canHandler, canlibCLSNET.Canlib.canBITRATE_500K, 0, 0, 0, 0, 0);
            if (stat != canlibCLSNET.Canlib.canStatus.canOK)
            {
                throw new Exception("Failed to set CAN Bus params, status : " + stat);
            }
            // Code and mask are both zero, so no identifier bit is compared.
            stat = canlibCLSNET.Canlib.canSetAcceptanceFilter(_canHandler, 0,0,0);
            if (stat != canlibCLSNET.Canlib.canStatus.canOK)
            {
                throw new Exception("Failed to set CAN Acceptance Filter, status : " + stat);
            }            
            // Frames queued before the bridge starts are discarded, so only traffic after bus-on
            // is forwarded.
            stat = canlibCLSNET.Canlib.canFlushReceiveQueue(_canHandler);
            if (stat != canlibCLSNET.Canlib.canStatus.canOK)
            {
                throw new Exception("Failed to Flush CAN Receive queue, status : " + stat);
            }
            stat = canlibCLSNET.Canlib.canBusOn(_canHandler);
            if (stat != canlibCLSNET.Canlib.canStatus.canOK)
            {
                throw new Exception("Failed to Turn On CAN Bus, status : " + stat);
            }
            
            switch(port)
            {
                case comPortUse.useFtdi :
                    // Only indices below 2 are opened; anything else stops the program before the
                    // transmit thread exists.
                    if (ftdi_no < 2)
                    {
                        throwExceptionIfNOK(_ftdi.OpenByIndex((uint)ftdi_no), "FTDI Open Channel :" + ftdi_no);
                        // A 2 ms latency timer keeps the chip from holding short frame lines back
                        // before passing them to the host.
                        throwExceptionIfNOK(_ftdi.SetLatency(SERIAL_LATENCY_MS), "FTDI Set Latency");
                        throwExceptionIfNOK(_ftdi.SetTimeouts(SERIAL_WRITE_TIMEOUT, SERIAL_READ_TIMEOUT), "FTDI Set Write & Read Timeout");
                        throwExceptionIfNOK(_ftdi.SetBaudRate(SERIAL_BAUD_RATE), "FTDI Set Baud Rate");
                        throwExceptionIfNOK(_ftdi.SetDataCharacteristics(SERIAL_DATABITS, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE), "FTDI Set Data Characteristics");
                        throwExceptionIfNOK(_ftdi.SetDTR(true), "SetDTR");
                        throwExceptionIfNOK(_ftdi.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0), "FTDI Set flow Control");
                        // Ties the receive-character event to dataReceivedEvent, which
                        // ExecuteReadFtdi waits on.
                        throwExceptionIfNOK(_ftdi.SetEventNotification(FTDI.FT_EVENTS.FT_EVENT_RXCHAR, dataReceivedEvent), "SetEventNotification");
                        // Clears bytes already buffered in both directions so the first parse
                        // starts on a clean line.
                        throwExceptionIfNOK(_ftdi.Purge(FTDI.FT_PURGE.FT_PURGE_RX|FTDI.FT_PURGE.FT_PURGE_TX),"Purging");
                    }
                    else
                        throw new Exception("invalid Ftdi index");
                    break;
                case comPortUse.useSerial:
                    _serialPort.BaudRate = SERIAL_BAUD_RATE;
                    _serialPort.PortName = comport;
                    _serialPort.Handshake = Handshake.None;
                    // With NewLine set to "\r", ReadLine in ExecuteReadUart returns exactly one
                    // frame line.
                    _serialPort.ReceivedBytesThreshold = 1;
                    _serialPort.StopBits = StopBits.One;
                    _serialPort.NewLine = "\r";
                    _serialPort.Open();
                    _serialPort.DtrEnable = true;
                    break;
            }
            // The CAN-to-serial thread starts once the serial side is open.
            _transmitThread = new Thread(TransmitThread);
            _transmitThread.Name = "TransmitThread VCAN --> FTDI";
            // A background thread does not keep the process alive once the main thread ends.
            _transmitThread.IsBackground = true;
            _transmitThread.Start();
            // The main thread never returns; it keeps moving serial-to-CAN traffic for as long as
            // the program runs.
            while (true)
            {
                switch (port)
                {
                    case comPortUse.useFtdi:
                        ExecuteReadFtdi();
                        break;
                    case comPortUse.useSerial:
                        ExecuteReadUart();
                        break;
                }
            }
        }

        /// <summary>
        /// Handles one line per call. No ReadTimeout is set on the port, so ReadLine blocks until a
        /// '\r' arrives; the terminator is stripped and put back so parsePacket sees a complete
        /// line. Text that does not parse is dropped without any CAN write.
        /// </summary>
        private static void ExecuteReadUart()
        {
            int nextBufIndex = 0;
            canlibCLSNET.Canlib.canStatus stat = canlibCLSNET.Canlib.canStatus.canOK;
            CanMessage msg = new CanMessage();
            string str=_serialPort.ReadLine();
            str += "\r";
            if (parsePacket(str.ToCharArray(), ref msg, ref nextBufIndex))
            {
                // The parsed flag bits are mapped one-to-one onto CANlib message flags, the
                // reverse of the mapping in TransmitThread.
                int flags = 0;

                if (msg.Flags.extended)
                    flags |= canlibCLSNET.Canlib.canMSG_EXT;
                if (msg.Flags.rtr)
                    flags |= canlibCLSNET.Canlib.canMSG_RTR;
                if (msg.Flags.canFDMSG_FDF)
                    flags |= canlibCLSNET.Canlib.canFDMSG_FDF;
                if (msg.Flags.canFDMSG_BRS)
                    flags |= canlibCLSNET.Canlib.canFDMSG_BRS;
                stat = canlibCLSNET.Canlib.canWrite(_canHandler, (int)msg.id, msg.data, msg.length, flags);
                if (stat != canlibCLSNET.Canlib.canStatus.canOK)
                {
                    throw new Exception("Failed to Write into CAN, status : " + stat);
                }
            }
        }

        /// <summary>
        /// Drains the FTDI receive queue into buf, then decodes every complete line in it. Text
        /// after the last '\r' stays in buf for the next call.
        /// </summary>
        private static void ExecuteReadFtdi()
        {
            // Waits at most 1 ms, so the main loop keeps polling even when no event is signaled.
            dataReceivedEvent.WaitOne(1);
            CanMessage msg = new CanMessage();
            canlibCLSNET.Canlib.canStatus stat = canlibCLSNET.Canlib.canStatus.canOK;
            uint RxBytes   = 0;
            uint BytesRead = 0;
            throwExceptionIfNOK(_ftdi.GetRxBytesAvailable(ref RxBytes), "GetRxBytesAvailable");
            if (RxBytes != 0)
            {
                // Exactly RxBytes bytes are requested, the number the driver reported as waiting.
                byte[] readData = new byte[RxBytes];
                BytesRead = 0;
                throwExceptionIfNOK(_ftdi.Read(readData, RxBytes, ref BytesRead), "Check Received Data");
                for (int i = 0; i < BytesRead; i++)
                {
                    buf.Add((char)readData[i]);
                }
            }

            while (buf.Count>0)
            {
                int nextBufIndex = 0;
                // A frame is only parsed once its terminator is present, so a frame split across
                // reads is not decoded half-way.
                if (!buf.Contains('\r'))
                {
                    break;
                }
                // msg is reused within the loop; parsePacket sets every field that canWrite reads
                // here before returning true.
                if (parsePacket(buf.ToArray(), ref msg, ref nextBufIndex))
                {
                    int flags = 0;

                    if (msg.Flags.extended)
                        flags |= canlibCLSNET.Canlib.canMSG_EXT;
                    if (msg.Flags.rtr)
                        flags |= canlibCLSNET.Canlib.canMSG_RTR;
                    if (msg.Flags.canFDMSG_FDF)
                        flags |= canlibCLSNET.Canlib.canFDMSG_FDF;
                    if (msg.Flags.canFDMSG_BRS)
                        flags |= canlibCLSNET.Canlib.canFDMSG_BRS;
                    stat = canlibCLSNET.Canlib.canWrite(_canHandler, (int)msg.id, msg.data, msg.length, flags);
                    if (stat != canlibCLSNET.Canlib.canStatus.canOK)
                    {
                        throw new Exception("Failed to Write into CAN, status : " + stat);
                    }
                }
                // nextBufIndex is at least 1 on every parsePacket path, so each pass shrinks buf
                // and the loop ends. A successful parse stops just before the '\r', because a '\r'
                // fails the hex checks. Example: from "t1232AABB\r" it removes 9 chars, and the
                // next pass meets the lone '\r' and removes 1.
                buf.RemoveRange(0, nextBufIndex);
            }
        }

        /// <summary>
        /// Runs for the life of the process, copying frames from CAN to the serial link. msg and
        /// buf are reused for each frame.
        /// </summary>
        private static void TransmitThread()
        {
            int canId;
            byte[] buf = new byte[CAN_MAX_DLC];
            int dlc;
            int flags;
            long timeStamp;
            
            CanMessage msg = new CanMessage();
            msg.Flags.rtr = false;
            msg.Flags.extended = false;

            uint written = 0;
            canlibCLSNET.Canlib.canStatus stat  ;
            while (true)
            {
                // Waits up to 10 ms for a frame; canERR_NOMSG means the wait ended with nothing
                // received, and the loop simply waits again.
                stat = canlibCLSNET.Canlib.canReadWait(_canHandler, out canId, buf, out dlc, out flags, out timeStamp,10);
                if (stat == canlibCLSNET.Canlib.canStatus.canERR_NOMSG)
                {
                    continue;
                }
                if (stat != canlibCLSNET.Canlib.canStatus.canOK)
                {
                    throw new Exception("Failed to Read from CAN, status : " + stat);
                }
                // Error frames are reported on the console and not sent over the link.
                if ((flags & canlibCLSNET.Canlib.canMSG_ERROR_FRAME) != 0)
                {
                    Console.WriteLine("Warning Error Frame");
                    continue;
                }
                msg.id = (uint)canId;
                msg.length = (byte)dlc;
                msg.Flags.rtr = (flags & canlibCLSNET.Canlib.canMSG_RTR) != 0;
                msg.Flags.extended = (flags & canlibCLSNET.Canlib.canMSG_EXT) != 0;
                msg.Flags.canFDMSG_FDF = (flags & canlibCLSNET.Canlib.canFDMSG_FDF) != 0;
                msg.Flags.canFDMSG_BRS = (flags & canlibCLSNET.Canlib.canFDMSG_BRS) != 0;
                // dlc is the byte count returned by CANlib. In FD mode it can reach 64, which
                // fits msg.data and buf.
                Array.Copy(buf, msg.data, dlc);
                // The FTDI Write call is given the string directly, and the check below turns any
                // short write into an exception.
                string str = msgToStrmsg(msg);
                written = 0;
                switch (port)
                {
                    case comPortUse.useFtdi:
                        _ftdi.Write(str, str.Length, ref written);
                        if (written != str.Length) throw new FTDI.FT_EXCEPTION("FTDI Selvilia Driver: Unable to write to device " + _ftdi + ". Tried to write " + str.Length + " bytes, only wrote " + written + " bytes.");
                        break;
                    case comPortUse.useSerial:
                        _serialPort.Write(str);
                        break;
                }
            }
        }

        /// <summary>
        /// Builds one text line, the reverse of parsePacket: a type letter ('t'/'r' for standard,
        /// 'T'/'R' for extended, the r forms for remote frames), an optional 'x' (FD with bit rate
        /// switch) or 'X' (FD without it), the id in 3 or 8 hex digits, one DLC digit, then two hex
        /// digits per data byte, then '\r'. Example: a standard frame with id 0x7DF and data 02 01
        /// gives "t7DF20201\r".
        /// </summary>
        private static string msgToStrmsg(CanMessage msg)
        {
            string str = "";

            if (msg.Flags.extended)
            {
                if (msg.Flags.rtr)
                    str += "R";
                else
                    str += "T";
            }
            else
            {
                if (msg.Flags.rtr)
                    str += "r";
                else
                    str += "t";
            }
            if(msg.Flags.canFDMSG_FDF)
            {
                if (msg.Flags.canFDMSG_BRS)
                    str += "x";
                else
                    str += "X";
            }
            // Fixed-width padding matters because parsePacket reads exactly 3 or 8 id digits.
            if (msg.Flags.extended)
            
                str += msg.id.ToString("X8");
            
            else
            
                str += msg.id.ToString("X3");
            // Lengths 0 to 8 are written as their own digit. The longer CAN FD lengths 12, 16, 20,
            // 24, 32, 48 and 64 map to the codes 9 to F.
            switch (msg.length)
            {
                case 0:
                case 1:
                case 2:
                case 3:
                case 4:
                case 5:
                case 6:
                case 7:
                case 8:
                    str += msg.length.ToString("X");
                    break;
                case 12:
                    str += "9";
                    break;
                case 16:
                    str += "A";
                    break;
                case 20:
                    str += "B";
                    break;
                case 24:
                    str += "C";
                    break;
                case 32:
                    str += "D";
                    break;
                case 48:
                    str += "E";
                    break;
                case CAN_MAX_DLC:
                    str += "F";
                    break;
                default:
                    str = "\0";
                    break;
            }
            // Remote frames carry a DLC but no data digits, matching what parsePacket expects.
            if (!msg.Flags.rtr)
            {
                for (int i = 0; i < msg.length; i++)
                {
                    str += msg.data[i].ToString("X2");
                }
            }
            str += "\r";
            return str;
        }

        /// <summary>
        /// Decodes the frame starting at buf[0] into msg and sets nextBufIndex to the number of
        /// chars consumed. Returns false for a lone '\r' (consumes 1), an empty buffer (consumes 0)
        /// or malformed text (consumes up to and including the next '\r', or the whole buffer). On
        /// success the trailing '\r' is left for the caller. Example: "Tx18DAF1109…" reads an
        /// extended FD frame with bit rate switch, id 0x18DAF110 and a 12-byte payload.
        /// </summary>
        private static bool parsePacket(char[] buf, ref  CanMessage msg, ref int nextBufIndex)
        {
            int index = 0;
            if (buf.Length == 0)
            {
                nextBufIndex = 0;
                return false;
            }
            switch (buf[0])
            {
                // A bare terminator, such as the one left after a successful parse, is consumed on
                // its own.
                case '\r':
                    nextBufIndex = 1;
                    return false;
                case 'R':
                case 'T':
                case 'r':
                case 't':
                    index = 1;
                    if (buf[0] == 't' || buf[0] == 'r')
                    {
                        //stadard frame							
                        msg.Flags.extended = false;
                    }
                    else if (buf[0] == 'T' || buf[0] == 'R')
                    {
                        //extended frame
                        msg.Flags.extended = true;
                    }
                    else
                    {
                        nextBufIndex = 1;
                        return false;
                    }

                    // A remote frame carries a DLC but no data digits.
                    msg.Flags.rtr = buf[0] == 'r' || buf[0] == 'R';
                    msg.Flags.canFDMSG_BRS = false;
                    msg.Flags.canFDMSG_FDF = false;
                    // The FD marker comes straight after the type letter and moves the id start
                    // from index 1 to 2.
                    if(buf.Length > 1 && buf[1] == 'x')
                    {
                        msg.Flags.canFDMSG_BRS = true;
                        msg.Flags.canFDMSG_FDF = true;
                        index = 2;
                    }
                    if (buf.Length > 1 && buf[1] == 'X')
                    {
                        msg.Flags.canFDMSG_BRS = false;
                        msg.Flags.canFDMSG_FDF = true;
                        index = 2;
                    }
                    //get id
                    msg.id = 0x00;
                    int idLen;
                    string tmpStr;

                    if (msg.Flags.extended)
                    {
                        idLen = SLCAN_EXT_ID_LEN;
                    }
                    else
                    {
                        idLen = SLCAN_STD_ID_LEN;
                    }
                    // The range check runs before new string, so a short or non-hex id rejects the
                    // line instead of throwing.
                    if (!isHexRange(buf, index, idLen))
                    {
                        nextBufIndex = skipLine(buf);
                        return false;
                    }
                    tmpStr = new string(buf, index, idLen);
                    msg.id = Convert.ToUInt32(tmpStr, 16);
                    index += idLen;
                    if (!isHexRange(buf, index, 1))
                    {
                        nextBufIndex = skipLine(buf);
                        return false;
                    }
                    tmpStr = new string(buf, index, 1);
                    byte DLC;
                    // A single hex digit can only be 0 to 15, so one of the cases below always
                    // sets msg.length. Codes 9 to F become CAN FD byte counts; for example 'D'
                    // gives 32 bytes.
                    switch (DLC = Convert.ToByte(tmpStr, 16))
                    {
                        case 0: // falls through
                        case 1: // falls through
                        case 2: // falls through
                        case 3: // falls through
                        case 4: // falls through
                        case 5: // falls through
                        case 6: // falls through
                        case 7: // falls through
                        case 8:
                            msg.length = DLC;
                            break;
                        case 9:
                            msg.length = 12;
                            break;
                        case 10:
                            msg.length = 16;
                            break;
                        case 11:
                            msg.length = 20;
                            break;
                        case 12:
                            msg.length = 24;
                            break;
                        case 13:
                            msg.length = 32;
                            break;
                        case 14:
                            msg.length = 48;
                            break;
                        case 15:
                            msg.length = CAN_MAX_DLC;
                            break;
                    }
                    index++;

                    // A data frame needs exactly two hex digits per byte right after the DLC. For
                    // length 0 the check passes with nothing to read.
                    if (!msg.Flags.rtr)
                    {
                        if (!isHexRange(buf, index, msg.length * 2))
                        {
                            nextBufIndex = skipLine(buf);
                            return false;
                        }
                        for (int i = 0; i < msg.length; i++)
                        {
                            tmpStr = new string(buf, index, 2);
                            msg.data[i] = Convert.ToByte(tmpStr,16);
                            index += 2;
                        }
                    }
                    // Points just after the last data digit (or after the DLC for remote frames),
                    // not past the '\r'.
                    nextBufIndex = index;
                    return true;
            }
            // Any other first character discards the rest of that line.
            nextBufIndex = skipLine(buf);
            return false;
        }

        /// <summary>
        /// Returns true only when all count chars from start lie inside buf and are hex digits. A
        /// count of 0 within bounds returns true.
        /// </summary>
        private static bool isHexRange(char[] buf, int start, int count)
        {
            if (start < 0 || count < 0 || start + count > buf.Length)
                return false;
            for (int i = start; i < start + count; i++)
            {
                if (!Uri.IsHexDigit(buf[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Consumes through the next '\r'; with no '\r' the whole buffer counts as consumed.
        /// </summary>
        private static int skipLine(char[] buf)
        {
            int end = Array.IndexOf(buf, '\r');
            return end < 0 ? buf.Length : end + 1;
        }
        // throw exception
        private static void throwExceptionIfNOK(FTDI.FT_STATUS status, string action)
        {
            if (status != FTDI.FT_STATUS.FT_OK)
            {
                string str = string.Format("FTDI returns error status {0} when performing {1}", status, action);
                throw new Exception(str);
            }
        }
    }
}
