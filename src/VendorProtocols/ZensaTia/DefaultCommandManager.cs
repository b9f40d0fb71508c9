/*
 * Sends framed commands to the device over TCP or a serial port and waits for the matching answer.
 * Connect opens the transport and starts a background thread that reads whole frames.
 * ExecuteCommand allows one command at a time under a lock. It records the command code and a
 * completion source that the reader thread completes when a frame with that code arrives. Frames
 * that match no pending command go to SpontaneousMessage when the listener is enabled. _stream,
 * _pendingCommandCode and _pendingResponse are shared between the caller and the reader thread.
 * Connect must precede ExecuteCommand, which otherwise returns NOT_CONNECTED.
 */
using VelmeTo.Library.Senders;
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace VelmeTo.Library.VendorProtocols.ZensaTia
{
    // Frames: [length L, 2 bytes little-endian][command code][data or status + payload], L counting what follows the length
    public class DefaultCommandManager
    {
        /// <summary>
        /// Used when no options or no timeout are given: 3 seconds per command.
        /// </summary>
        private const int DefaultReceiveTimeoutMs = 3000;

        private readonly ISenderConfig _config;
        private readonly object _commandLock = new object();
        private TcpClient? _tcpClient;
        private SerialPort? _serialPort;
        private Stream? _stream;
        /// <summary>
        /// _pendingCommandCode and _pendingResponse are written by ExecuteCommand under
        /// _commandLock and read by the reader thread without the lock.
        /// </summary>
        private byte _pendingCommandCode;
        private TaskCompletionSource<byte[]>? _pendingResponse;

        public DefaultCommandManager(ISenderConfig config)
        {
            _config = config;
        }

        public event EventHandler<SenderMessageReceivedEventArgs>? SpontaneousMessage;

        public bool SpontaneousListenerEnabled { get; set; }

        /// <summary>
        /// Becomes false after Disconnect, including the Disconnect the reader thread makes when
        /// its stream ends.
        /// </summary>
        public bool IsConnected => _stream != null;

        public bool Connect()
        {
            // Any earlier connection is closed first. Its reader thread then fails on the disposed
            // stream, and because _stream no longer refers to that stream, the thread leaves the
            // new connection alone.
            Disconnect();

            if (_config is SenderConfigTcp tcpConfig)
            {
                _tcpClient = new TcpClient();
                // TcpClient.Connect and SerialPort.Open throw on failure rather than returning
                // false. Only a config of another type makes Connect return false.
                _tcpClient.Connect(tcpConfig.IpAddress, tcpConfig.Port);
                _stream = _tcpClient.GetStream();
            }
            else if (_config is SenderConfigSerial serialConfig)
            {
                _serialPort = new SerialPort(serialConfig.PortName, serialConfig.BaudRate);
                _serialPort.Open();
                _stream = _serialPort.BaseStream;
            }
            else
            {
                return false;
            }

            // The thread gets this exact stream, so after a reconnect it can tell its stream is no
            // longer current.
            Stream stream = _stream;
            new Thread(() => ReadFrames(stream)) { IsBackground = true }.Start();
            return true;
        }

        public bool Disconnect()
        {
            // _stream is cleared before disposing, so new commands see "not connected" while the
            // transport closes.
            _stream = null;
            _tcpClient?.Dispose();
            _tcpClient = null;
            _serialPort?.Dispose();
            _serialPort = null;
            return true;
        }

        public CommandResponse ExecuteCommand(byte commandCode, byte[]? data = null, CommandExecutionOptions? options = null)
        {
            lock (_commandLock)
            {
                Stream? stream = _stream;
                if (stream == null)
                {
                    return new CommandResponse { Success = false, Message = "Not connected.", MessageCode = MessageCodes.NOT_CONNECTED };
                }

                data ??= [];
                // L counts the command byte plus data. For example, command 0x21 with data 01 02
                // gives L = 3 and the frame 03 00 21 01 02.
                byte[] frame = new byte[3 + data.Length];
                frame[0] = (byte)((data.Length + 1) & 0xFF);
                frame[1] = (byte)((data.Length + 1) >> 8);
                frame[2] = commandCode;
                data.CopyTo(frame, 3);

                // RunContinuationsAsynchronously stops TrySetResult on the reader thread from
                // running waiting continuations inline.
                var response = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
                // The pending code and source are set before writing, so an answer that arrives
                // right after the write is already matched.
                _pendingCommandCode = commandCode;
                _pendingResponse = response;
                try
                {
                    stream.Write(frame, 0, frame.Length);
                    stream.Flush();

                    // The caller blocks here while holding the lock, so other commands wait their
                    // turn.
                    if (!response.Task.Wait(options?.ReceiveTimeoutMs ?? DefaultReceiveTimeoutMs))
                    {
                        return new CommandResponse
                        {
                            Success = false,
                            Message = $"No answer to command 0x{commandCode:X2} in time.",
                            MessageCode = MessageCodes.RESPONSE_TIMEOUT
                        };
                    }
                    // Success only means a frame with the same command code arrived. Its status
                    // byte and payload are left to the caller in RawData.
                    return new CommandResponse { Success = true, RawData = response.Task.Result };
                }
                finally
                {
                    // Cleared on every path, so an answer that comes after a timeout is handled as
                    // a spontaneous frame.
                    _pendingResponse = null;
                }
            }
        }

        private void ReadFrames(Stream stream)
        {
            try
            {
                byte[] header = new byte[2];
                while (true)
                {
                    stream.ReadExactly(header, 0, 2);
                    // The length is read little-endian and the 2 header bytes are added, e.g.
                    // header 05 00 gives a 7-byte frame. L = 0 gives a frame of only the header.
                    byte[] frame = new byte[2 + (header[0] | header[1] << 8)];
                    header.CopyTo(frame, 0);
                    // ReadExactly throws at end of stream or on a closed stream, which ends the
                    // loop through the catch below.
                    stream.ReadExactly(frame, 2, frame.Length - 2);
                    HandleFrame(frame);
                }
            }
            catch (Exception)
            {
                // The connection is closed: by Disconnect or by the reader
            }

            // Only the thread whose stream is still current disconnects, so a stale thread never
            // tears down a newer connection.
            if (_stream == stream)
            {
                Disconnect();
            }
        }

        private void HandleFrame(byte[] frame)
        {
            TaskCompletionSource<byte[]>? response = _pendingResponse;
            // A frame answers the pending command only if it has a command byte equal to the
            // pending code. If the result was already set, TrySetResult returns false and the
            // frame falls through to the spontaneous path.
            if (response != null && frame.Length > 2 && frame[2] == _pendingCommandCode && response.TrySetResult(frame))
            {
                return;
            }
            if (SpontaneousListenerEnabled)
            {
                // Raised on the background reader thread, with the whole frame including its
                // length bytes.
                SpontaneousMessage?.Invoke(this, new SenderMessageReceivedEventArgs { MessageType = SenderMessageType.Generic, RawData = frame });
            }
        }
    }
}
