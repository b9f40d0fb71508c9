/*
 * Describes how to reach a device, over TCP by address and port or over a serial port by name and
 * baud rate. Each config class reports a fixed SenderType, so code can also switch on that instead
 * of on the runtime type. SenderMessageReceivedEventArgs carries a received frame to event
 * subscribers.
 */
using System;

namespace VelmeTo.Library.Senders
{
    public enum SenderType
    {
        Tcp,
        Serial
    }

    public enum SenderMessageType
    {
        /// <summary>
        /// Generic is the only message type, and it is the one DefaultCommandManager sets.
        /// </summary>
        Generic
    }

    public interface ISenderConfig
    {
        SenderType SenderType { get; }
    }

    public class SenderConfigTcp : ISenderConfig
    {
        public SenderType SenderType => SenderType.Tcp;

        public string IpAddress { get; set; } = "";

        // The reader's protocol port
        public int Port { get; set; }
    }

    public class SenderConfigSerial : ISenderConfig
    {
        public SenderType SenderType => SenderType.Serial;

        public string PortName { get; set; } = "";

        /// <summary>
        /// BaudRate stays 0 unless set. The example program sets 115200 when none is given.
        /// </summary>
        public int BaudRate { get; set; }
    }

    public class SenderMessageReceivedEventArgs : EventArgs
    {
        public SenderMessageType MessageType { get; set; }

        // The whole frame, length bytes included
        public byte[]? RawData { get; set; }
    }
}
