/*
 * Holds one CAN or CAN FD frame as passed between the CAN channel reader and writer and the serial
 * text encoder and decoder.
 */
using System;

namespace KvaserFvaserBridge
{
    public struct flags
    {
        public bool rtr;
        public bool extended;
        public bool canFDMSG_FDF;
        public bool canFDMSG_BRS;
    }
    public class CanMessage
    {
        public uint id;
        public flags Flags;
        public byte length;
        /// <summary>
        /// Sized for the largest CAN FD payload; only the first length bytes are meaningful.
        /// </summary>
        public byte[] data = new byte[64];
    }
}
