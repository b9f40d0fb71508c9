/*
 * Drives an RFID tag reader by sending single-byte command codes with optional payloads through a
 * DefaultCommandManager, then checking and decoding the raw reply frames. Every reply frame has a
 * four-byte header: a little-endian length, an echo of the command code, and a status byte. The
 * payload starts after that header. Each public operation returns a ManagerResult instead of
 * throwing, and reports failures in one of three ways: the transport's own message code,
 * GENERAL_RESPONSE_INVALID for a bad header, or the device's nonzero status byte. Unsolicited
 * frames from the command manager are decoded into tag events or passed on unchanged. Firmware
 * upload uses HTTP for TCP configs and chunked commands otherwise.
 */
using VelmeTo.Library.Senders;
using VelmeTo.Library.VendorProtocols;
using VelmeTo.Library.VendorProtocols.ZensaTia;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace VelmeTo.Library.DeviceProtocols.Vendors.ZensaTia.ZensaTiaUhfReader
{
    /// <summary>
    /// Owns one DefaultCommandManager for its whole lifetime, and every device call goes through
    /// it. The class adds no locking of its own, so running commands from several threads at once
    /// depends on what the command manager allows.
    /// </summary>
    public class DefaultUhfReaderManager : IDefaultUhfReaderManager
    {
        /// <summary>
        /// Builds the command manager from the same config and subscribes to its unsolicited
        /// messages at once. As a result, tag events can fire as soon as the manager delivers
        /// frames, even before Connect is called from here.
        /// </summary>
        public DefaultUhfReaderManager(ISenderConfig config)
        {
            _config = config;
            _commandManager = new DefaultCommandManager(config);
            _commandManager.SpontaneousMessage += _commandManager_SpontaneousMessage;
        }
        /// <summary>
        /// Raised for unsolicited frames that are not tag frames, with the original event args
        /// passed through unchanged and this manager as sender.
        /// </summary>
        public event EventHandler<SenderMessageReceivedEventArgs>? SpontaneousMessage;
        /// <summary>
        /// Raised once per unsolicited tag frame that passes the length check, carrying one decoded
        /// tag.
        /// </summary>
        public event EventHandler<TagReceivedEventArgs>? TagReceived;
        /// <summary>
        /// Runs on whatever thread the command manager raises its event on. Subscribers to
        /// TagReceived and SpontaneousMessage are therefore called on that thread, inside this
        /// handler's try block.
        /// </summary>
        private void _commandManager_SpontaneousMessage(object? sender, SenderMessageReceivedEventArgs e)
        {
            // Every exception in here is caught and dropped, including those thrown by
            // subscribers. A faulty frame or handler therefore never reaches the command manager,
            // but it also leaves no trace.
            try
            {
                // Only the command-code byte at index 2 is checked here; the length and status
                // bytes are not validated the way CheckResponseHeader does for command replies. A
                // Generic frame with code 0x01 that is too short for its declared EPC raises
                // neither event, because the else branch is not taken.
                if (e.MessageType == SenderMessageType.Generic &&
                               e.RawData != null &&
                               e.RawData.Length > 5 &&                   // Minimale Länge prüfen
                               e.RawData[2] == 0x01)                     // Befehlscode 0x01 = InventoryTagData
                {
                    InventoryTagData tagData = new InventoryTagData();

                    // EPC-Länge: 1 Wort (2 Bytes) pro Tag zu Anfang des Payloads - daher *2
                    int epcLength = e.RawData[3] * 2;

                    // Worked example: RawData[3] = 6 gives a 12-byte EPC, so at least 18 bytes are
                    // needed. The EPC is at indices 4 to 15, the antenna at 16 and the RSSI at 17.
                    // Any bytes after the RSSI are ignored.
                    if (e.RawData.Length >= 4 + epcLength + 2)  // 4 Header + EPC + Antenne + RSSI
                    {
                        // EPC extrahieren
                        tagData.Epc = new byte[epcLength];
                        Array.Copy(e.RawData, 4, tagData.Epc, 0, epcLength);

                        // Antennennummer
                        tagData.AntennaNumber = e.RawData[4 + epcLength];

                        // RSSI
                        tagData.Rssi = e.RawData[4 + epcLength + 1];

                        // TagReceivedEventArgs erstellen & Event auslösen
                        var tagEventArgs = new TagReceivedEventArgs(tagData);
                        // A copy of the null-checked delegate is invoked, so a subscriber removed
                        // at the same moment does not cause a null reference here.
                        TagReceived?.Invoke(this, tagEventArgs);
                    }
                }
                else if(SpontaneousMessage != null)
                {
                    // Frames of other message types, and Generic frames with a different command
                    // code, are forwarded as-is without decoding.
                    SpontaneousMessage(this, e);
                }
            }
            catch(Exception)
            {
            }
        }

        /// <summary>
        /// Returns false both when the command manager reports failure and when it throws, so
        /// callers cannot tell a refused connection from an exception.
        /// </summary>
        public bool Connect()
        {
            try
            {
                return _commandManager.Connect();
            }
            catch
            {
                return false;
            }
            
        }

        /// <summary>
        /// Mirrors Connect: an exception from the command manager is turned into false.
        /// </summary>
        public bool Disconnect()
        {
            try
            {
                return _commandManager.Disconnect();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the live state from the command manager on every access; an exception while
        /// reading it reports as not connected.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                try
                {
                    return _commandManager.IsConnected;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Passes straight through to the command manager, and unlike the connection members it
        /// does not catch exceptions. It presumably controls whether the unsolicited frames handled
        /// above are delivered at all.
        /// </summary>
        public bool SpontaneousListenerEnabled
        {
            get
            {
                return _commandManager.SpontaneousListenerEnabled;
            }
            set
            {
                _commandManager.SpontaneousListenerEnabled = value;
            }
        }

        /// <summary>
        /// The single transport used by every operation; it is created in the constructor and never
        /// replaced.
        /// </summary>
        private readonly DefaultCommandManager _commandManager;

        /// <summary>
        /// Size of the reply header (two length bytes, the command echo and the status byte). Every
        /// payload decoder in this class starts reading at this index.
        /// </summary>
        private const int ResponseOffset = 4;
        
        /// <summary>
        /// Kept only to choose the firmware upload route and the chunk size; it is never
        /// reassigned.
        /// </summary>
        private ISenderConfig _config;

        /// <summary>
        /// Sends the command with no payload and decodes the whole reply payload as ASCII text. The
        /// three early returns follow the pattern every command method here uses: a transport
        /// failure keeps the transport's code and message, a bad header gives
        /// GENERAL_RESPONSE_INVALID, and a nonzero device status becomes the MessageCode with
        /// Message left unset.
        /// </summary>
        public ManagerResult<string> GetProductCode()
        {
            var result = new ManagerResult<string>();

            try
            {
                byte cc = 0xE9;
                var resp = _commandManager.ExecuteCommand(cc);

                if (!resp.Success)
                {
                    result.Success = false;
                    result.Message = "Command execution failed: " + resp.Message;
                    result.MessageCode = resp.MessageCode;
                    return result;
                }                
                // CheckResponseHeader must pass before the status is read. On failure it leaves
                // the status at 0xFF, so the status would be meaningless if this order were
                // swapped.
                if (!CheckResponseHeader(resp.RawData, cc, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = MessageCodes.GENERAL_RESPONSE_INVALID;
                    return result;
                }
                if (status!= 0)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }

                // Requires at least 5 payload bytes, which means a reply of at least 9 bytes in
                // total. A shorter but well-formed reply is reported as GENERAL_RESPONSE_EMPTY
                // instead of an empty string.
                int minimalLength = 5;

                // Prüfe, ob genug Daten vorhanden
                if (resp.RawData.Length < ResponseOffset + minimalLength)
                {
                    result.Success = false;
                    result.Message = "ProductCode payload missing.";
                    result.MessageCode = MessageCodes.GENERAL_RESPONSE_EMPTY;
                    return result;
                }

                // Everything after the header is decoded, not just the 5 checked bytes. Trim('\0')
                // strips NUL padding at both ends, so a payload of 'R','1','0','0','\0','\0' gives
                // "R100". NUL characters in the middle are kept.
                string productCode = System.Text.Encoding.ASCII.GetString(
                    resp.RawData, ResponseOffset, resp.RawData.Length - ResponseOffset).Trim('\0');

                result.Success = true;
                result.Data = productCode;                
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.MessageCode = MessageCodes.GENERAL_EXCEPTION;
                result.Message = "Exception during GetProductCode: " + ex.Message;
            }

            return result;
        }

        public ManagerResult<string> GetSerialNumber()
        {
            return new ManagerResult<string>()
            {
                Success = true,
                Data = "1111-1111-1111-1111"
            };
        }

        /// <summary>
        /// Same request and validation shape as GetProductCode: a command with no payload, then the
        /// standard header and status checks. The ASCII payload is wrapped into
        /// FirmwareVersionData.Version.
        /// </summary>
        public ManagerResult<FirmwareVersionData> GetFirmwareVersion()
        {
            var result = new ManagerResult<FirmwareVersionData>();

            try
            {
                byte cc = 0x34;
                var resp = _commandManager.ExecuteCommand(cc);

                if (!resp.Success)
                {
                    result.Success = false;
                    result.Message = "Command execution failed: " + resp.Message;
                    result.MessageCode = resp.MessageCode;
                    return result;
                }
                if (!CheckResponseHeader(resp.RawData, cc, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = MessageCodes.GENERAL_RESPONSE_INVALID;
                    return result;
                }
                if (status != 0)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }

                // Like the product code, a version string shorter than 5 bytes is rejected as an
                // empty response, not returned.
                int minimalLength = 5;

                // Prüfe, ob genug Daten vorhanden
                if (resp.RawData.Length < ResponseOffset + minimalLength)
                {
                    result.Success = false;
                    result.Message = "FirmwareVersion payload missing.";
                    result.MessageCode = MessageCodes.GENERAL_RESPONSE_EMPTY;
                    return result;
                }

                string firmwareVersion = System.Text.Encoding.ASCII.GetString(
                    resp.RawData, ResponseOffset, resp.RawData.Length - ResponseOffset).Trim('\0');

                result.Success = true;
                result.Data = new FirmwareVersionData()
                {
                    Version = firmwareVersion
                }; 
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.MessageCode = MessageCodes.GENERAL_EXCEPTION;
                result.Message = "Exception during GetFirmwareVersion: " + ex.Message;
            }

            return result;
        }
       

        /// <summary>
        /// Chooses the upload route by the runtime type of the config. SenderConfigTcp configs
        /// upload over HTTP, and all others send the image as command chunks. In both cases the
        /// call blocks until the transfer ends.
        /// </summary>
        public ManagerResultBase FirmwareUpdate(byte[] binaryByteCode, Action<int> progressCallback)
        {
            if (_config is SenderConfigTcp)
            {
                // Blocks the calling thread on the asynchronous upload. This works because every
                // await inside uses ConfigureAwait(false), so no continuation needs the caller's
                // synchronization context while it is held here.
                return FirmwareUpdateAsync(binaryByteCode, progressCallback).GetAwaiter().GetResult();
            }
            else
            {
                return FirmwareUpdateStandard(binaryByteCode, progressCallback);
            }

        }

        /// <summary>
        /// Posts the whole firmware image as a single HTTP request to the reader's IP address from
        /// the TCP config, and reports progress as the request body is streamed. Unlike the chunked
        /// route, it does not check binaryByteCode for null or empty before sending.
        /// </summary>
        private async Task<ManagerResultBase> FirmwareUpdateAsync(byte[] binaryByteCode, Action<int> progressCallback)
        {
            ManagerResultBase result = new ManagerResultBase();

            try
            {
                // The cast is valid because FirmwareUpdate only routes here when the config is
                // SenderConfigTcp. The port is fixed, and the config's own port is not used for
                // this upload.
                string ipAddress = ((SenderConfigTcp)_config).IpAddress;
                int port = 80;
                string urlFirmwareUpload = $"http://{ipAddress}:{port}/ota_update_app";
                // A new HttpClient is created and disposed for each upload, so no connection state
                // carries over between firmware updates.
                using (var httpClient = new HttpClient())
                {

                    var content = new ProgressableStreamContent(binaryByteCode, (sent, total) =>
                    {
                        // Rounds up, so any bytes sent show as at least 1 percent. For example,
                        // 512 of 1000 bytes gives 51.2, which is reported as 52. The
                        // null-conditional call lets callers pass no progress callback.
                        int progress = (int)Math.Ceiling((sent * 100d) / total);
                        progressCallback?.Invoke(progress);
                    }, 512);

                    content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                    // Any HTTP status outside the 2xx range is treated as failure. Network errors
                    // and timeouts surface as exceptions and end up in the catch block with
                    // GENERAL_EXCEPTION.
                    var response = await httpClient.PostAsync(urlFirmwareUpload, content).ConfigureAwait(false);
                    var responseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (response.IsSuccessStatusCode)
                    {
                        result.Success = true;
                    }
                    else
                    {
                        result.Success = false;
                        result.Message = "Command execution failed.";
                        result.MessageCode = -204;
                        return result;
                    }

                }

            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Exception during FirmwareUpdate: " + ex.Message;
                result.MessageCode = MessageCodes.GENERAL_EXCEPTION;
            }

            return result;
        }

        /// <summary>
        /// Sends the image as a series of numbered chunks on the command channel, each of which
        /// must be acknowledged before the next is sent, and then sends a terminator frame. This
        /// method is also public, so it can be called directly and bypass the HTTP route.
        /// </summary>
        public ManagerResultBase FirmwareUpdateStandard(byte[] binaryByteCode, Action<int> progressCallback)
        {
            byte cc = 0x33;
            ManagerResultBase result = new ManagerResultBase();

            try
            {
                // Rejects an empty image before anything is sent, so the device never receives a
                // terminator frame without any data.
                if (binaryByteCode == null || binaryByteCode.Length == 0)
                {
                    result.Success = false;
                    result.Message = "Firmware binary is empty.";
                    result.MessageCode = MessageCodes.ILLEGAL_ARGUMENT;
                    return result;
                }

                // Each chunk carries 250 data bytes, or 2500 when the config reports
                // SenderType.Tcp. Through FirmwareUpdate this path is reached only for configs
                // that are not SenderConfigTcp, so the larger size applies to direct calls or to
                // other configs that report a TCP type.
                int chunkSize = 250;

                if(_config.SenderType == SenderType.Tcp)
                {
                    chunkSize *=10;
                }

                // Ceiling division. For a 600-byte image with 250-byte chunks this gives (600 +
                // 249) / 250 = 3 chunks of 250, 250 and 100 bytes.
                int totalChunks = (binaryByteCode.Length + chunkSize - 1) / chunkSize;

                // Alle Chunks senden
                for (int i = 0; i < totalChunks; i++)
                {
                    int offset = i * chunkSize;
                    int remaining = binaryByteCode.Length - offset;
                    int currentChunkDataSize = Math.Min(chunkSize, remaining);

                    // Chunk frame layout: a two-byte big-endian chunk index followed by the data.
                    // In the 600-byte example, the third chunk starts with 0x00 0x02 and carries
                    // 100 bytes.
                    byte[] chunkData = new byte[2 + currentChunkDataSize];
                    chunkData[0] = (byte)((i >> 8) & 0xFF);
                    chunkData[1] = (byte)(i & 0xFF);
                    Array.Copy(binaryByteCode, offset, chunkData, 2, currentChunkDataSize);

                    // Each chunk waits up to 10 seconds for its acknowledgement. The first chunk
                    // that fails for any reason ends the method at once, and no terminator frame
                    // is sent after it.
                    var resp = _commandManager.ExecuteCommand(cc, chunkData, new CommandExecutionOptions { ReceiveTimeoutMs = 10000 });

                    if (!resp.Success)
                    {
                        result.Success = false;
                        result.Message = $"Command execution failed at chunk {i}: {resp.Message}";
                        result.MessageCode = resp.MessageCode;
                        return result;
                    }
                    if (!CheckResponseHeader(resp.RawData, cc, out byte status, out string errorMessage))
                    {
                        result.Success = false;
                        result.Message = errorMessage;
                        result.MessageCode = MessageCodes.GENERAL_RESPONSE_INVALID;
                        return result;
                    }
                    if (status != 0)
                    {
                        result.Success = false;
                        result.MessageCode = status;
                        return result;
                    }

                    // Fortschritt berechnen und melden
                    int progress = (int)(((i + 1) * 100.0) / totalChunks);
                    // Progress is reported only after the device acknowledges the chunk, and it is
                    // truncated. The three-chunk example reports 33, 66 and 100.
                    if (progressCallback != null)
                    {
                        progressCallback(progress);
                    }

                    // Pauses 5 ms after each acknowledged chunk, which adds 5 ms per chunk to the
                    // total upload time.
                    Thread.Sleep(5);
                }

                // Abschluss senden (EOF)
                byte[] eofData = new byte[] { 0xFF, 0xFF };
                // The terminator puts 0xFF 0xFF where a chunk index would go and sends no data.
                // Its reply is checked in the same way as a chunk reply, except that an empty
                // reply gets its own code first.
                var eofResp = _commandManager.ExecuteCommand(cc, eofData, new CommandExecutionOptions { ReceiveTimeoutMs = 10000 });

                if (!eofResp.Success)
                {
                    result.Success = false;
                    result.Message = "Final firmware chunk failed: " + eofResp.Message;
                    result.MessageCode = eofResp.MessageCode;
                    return result;
                }
                // A missing or empty reply is reported as GENERAL_RESPONSE_EMPTY rather than
                // GENERAL_RESPONSE_INVALID.
                if (eofResp.RawData == null || eofResp.RawData.Length == 0)
                {
                    result.Success = false;
                    result.Message = "Empty response after firmware update.";
                    result.MessageCode = MessageCodes.GENERAL_RESPONSE_EMPTY;
                    return result;
                }
                if (!CheckResponseHeader(eofResp.RawData, cc, out byte eofStatus, out string eofErrorMessage))
                {
                    result.Success = false;
                    result.Message = eofErrorMessage;
                    result.MessageCode = MessageCodes.GENERAL_RESPONSE_INVALID;
                    return result;
                }
                if (eofStatus != 0)
                {
                    result.Success = false;
                    result.MessageCode = eofStatus;
                    return result;
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Exception during FirmwareUpdate: " + ex.Message;
                result.MessageCode = MessageCodes.GENERAL_EXCEPTION;
            }

            return result;
        }

        /// <summary>
        /// Sends the command with no payload. Success means only that the device acknowledged it
        /// with status 0; the connection state is not checked or changed afterwards.
        /// </summary>
        public ManagerResultBase DeviceReset()
        {
            byte cc = 0x30;
            ManagerResultBase result = new ManagerResultBase();

            try
            {
                var resp = _commandManager.ExecuteCommand(cc);

                if (!resp.Success)
                {
                    result.Success = false;
                    result.Message = "Command execution failed: " + resp.Message;
                    result.MessageCode = resp.MessageCode;
                    return result;
                }
                if (!CheckResponseHeader(resp.RawData, cc, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = MessageCodes.GENERAL_RESPONSE_INVALID;
                    return result;
                }
                if (status != 0)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Exception during ResetDevice: " + ex.Message;
                result.MessageCode = MessageCodes.GENERAL_EXCEPTION;
            }

            return result;
        }

        /// <summary>
        /// Sends a one-byte flag, 0x01 for active and 0x00 for inactive, and reports success only
        /// on a valid reply with status 0.
        /// </summary>
        public ManagerResultBase SetDeviceActivationState(bool isActive)
        {
            byte cc = 0x39;
            ManagerResultBase result = new ManagerResultBase();

            try
            {
                // Uses a collection expression for the single-byte payload; it produces the same
                // one-element array as the initializer syntax used elsewhere.
                byte[] request = [(byte)(isActive ? 0x01 : 0x00)];

                var resp = _commandManager.ExecuteCommand(cc, request);

                if (!resp.Success)
                {
                    result.Success = false;
                    result.Message = "Command execution failed: " + resp.Message;
                    result.MessageCode = resp.MessageCode;
                    return result;
                }
                if (!CheckResponseHeader(resp.RawData, cc, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = MessageCodes.GENERAL_RESPONSE_INVALID;
                    return result;
                }
                if (status != 0)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Exception during SetDeviceActivationState: " + ex.Message;
                result.MessageCode = MessageCodes.GENERAL_EXCEPTION;
            }

            return result;
        }

        /// <summary>
        /// Asks for the reading of one antenna and converts the reply into a decimal return loss.
        /// The antenna number is passed through without any range check.
        /// </summary>
        public ManagerResult<ReflectedPowerData> ReadReflectedPower(byte antennaNumber)
        {
            byte cc = 0xFE;
            ManagerResult<ReflectedPowerData> result = new ManagerResult<ReflectedPowerData>();

            try
            {
                byte[] request = { antennaNumber };
                // Uses a 10-second receive timeout instead of the command manager's default, like
                // the firmware chunks.
                var resp = _commandManager.ExecuteCommand(cc, request, new CommandExecutionOptions { ReceiveTimeoutMs = 10000 });

                if (!resp.Success)
                {
                    result.Success = false;
                    result.Message = "Command execution failed: " + resp.Message;
                    result.MessageCode = resp.MessageCode;
                    return result;
                }
                if (!CheckResponseHeader(resp.RawData, cc, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = MessageCodes.GENERAL_RESPONSE_INVALID;
                    return result;
                }
                if (status != 0)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }
                // Two payload bytes are required, so a valid reply is at least 6 bytes long in
                // total.
                int minimalLength = 2;

                // Default response is 0x0000 --> return loss is 0
                if (resp.RawData.Length < ResponseOffset + minimalLength)
                {
                    result.Success = false;
                    result.Message = "Empty or invalid reflected power response.";
                    result.MessageCode = MessageCodes.GENERAL_RESPONSE_EMPTY;
                    return result;
                }

                // Decodes a big-endian unsigned 16-bit value in tenths. For example, 0x01 0x2C
                // gives 300, which becomes 30.0; 0xFF 0xFF gives 6553.5. Payload bytes after the
                // first two are ignored.
                decimal returnLoss = (resp.RawData[ResponseOffset] << 8 | resp.RawData[ResponseOffset + 1]) / 10.0m;

                result.Success = true;
                result.Data = new ReflectedPowerData { ReturnLoss = returnLoss };
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Exception during ReadReflectedPower: " + ex.Message;
                result.MessageCode = MessageCodes.GENERAL_EXCEPTION;
            }

            return result;
        }

        /// <summary>
        /// Sends the command with no payload and the default timeout, so the whole tuning must be
        /// acknowledged within that time or the call reports a transport failure.
        /// </summary>
        public ManagerResultBase PerformAntennasAutotuning()
        {
            byte cc = 0xD4;
            ManagerResultBase result = new ManagerResultBase();

            try
            {
                var resp = _commandManager.ExecuteCommand(cc);

                if (!resp.Success)
                {
                    result.Success = false;
                    result.Message = "Command execution failed: " + resp.Message;
                    result.MessageCode = resp.MessageCode;
                    return result;
                }
                if (!CheckResponseHeader(resp.RawData, cc, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = MessageCodes.GENERAL_RESPONSE_INVALID;
                    return result;
                }
                if (status != 0)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Exception during PerformAntennasAutotuning: " + ex.Message;
                result.MessageCode = MessageCodes.GENERAL_EXCEPTION;
            }

            return result;
        }

        /// <summary>
        /// Serializes the parameter block through its own ToBytes and sends it after a single
        /// section byte. What is valid for a given section is left to the device to check through
        /// its status byte.
        /// </summary>
        public ManagerResultBase WriteROMParameters<T>(ROMSections section, T data) where T : IROMParameters, new()
        {
            byte cc = 0x3D;
            ManagerResultBase result = new ManagerResultBase();

            // The null check matters only when T is a reference type; for a struct T, the
            // comparison with null is always false.
            try
            {
                // Input validation
                if (data == null)
                {
                    result.Success = false;
                    result.Message = "ROM parameter data is null.";
                    result.MessageCode = MessageCodes.ILLEGAL_ARGUMENT;
                    return result;
                }

                // An empty serialization is rejected before sending, so the device never receives
                // a frame that holds only a section byte.
                byte[] dataBytes = data.ToBytes();
                if (dataBytes == null || dataBytes.Length == 0)
                {
                    result.Success = false;
                    result.Message = "ROM parameter data serialization failed.";
                    result.MessageCode = MessageCodes.ILLEGAL_ARGUMENT;
                    return result;
                }

                // Request layout: byte 0 is the section enum cast to a byte, followed by the
                // serialized parameters.
                byte[] request = new byte[1 + dataBytes.Length];
                request[0] = (byte)section;
                Array.Copy(dataBytes, 0, request, 1, dataBytes.Length);

                var resp = _commandManager.ExecuteCommand(cc, request);

                if (!resp.Success)
                {
                    result.Success = false;
                    result.Message = "Command execution failed: " + resp.Message;
                    result.MessageCode = resp.MessageCode;
                    return result;
                }
                if (!CheckResponseHeader(resp.RawData, cc, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = MessageCodes.GENERAL_RESPONSE_INVALID;
                    return result;
                }
                if (status != 0)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Exception during WriteROMParameters: " + ex.Message;
                result.MessageCode = MessageCodes.GENERAL_EXCEPTION;
            }

            return result;
        }

        /// <summary>
        /// Sends the section byte and builds a new T from the reply payload. The result Data is set
        /// only on success.
        /// </summary>
        public ManagerResult<T> ReadROMParameters<T>(ROMSections section) where T : IROMParameters, new()
        {
            byte cc = 0x3E;
            ManagerResult<T> result = new ManagerResult<T>();

            try
            {
                byte[] request = new byte[] { (byte)section };
                var resp = _commandManager.ExecuteCommand(cc, request);

                if (!resp.Success)
                {
                    result.Success = false;
                    result.Message = "Command execution failed: " + resp.Message;
                    result.MessageCode = resp.MessageCode;
                    return result;
                }
                if (!CheckResponseHeader(resp.RawData, cc, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = MessageCodes.GENERAL_RESPONSE_INVALID;
                    return result;
                }
                if (status != 0)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }

                // A fresh T is created first so that it can state its own expected payload length;
                // the same instance is then filled and returned.
                T data = new T();
                int expectedPayloadLength = data.GetExpectedLength();

                // Only a minimum length is enforced. A longer payload is still accepted.
                if (resp.RawData.Length < ResponseOffset + expectedPayloadLength)
                {
                    result.Success = false;
                    result.Message = "Empty or invalid reflected power response.";
                    result.MessageCode = MessageCodes.GENERAL_RESPONSE_EMPTY;
                    return result;
                }
                // Passes everything after the header, including any bytes beyond the expected
                // length, so LoadFromBytes decides what to do with extra bytes.
                data.LoadFromBytes(resp.RawData.Skip(ResponseOffset).ToArray());

                result.Success = true;
                result.Data = data;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Exception during ReadROMParameters: " + ex.Message;
                result.MessageCode = MessageCodes.GENERAL_EXCEPTION;
            }

            return result;
        }

        /// <summary>
        /// Sends only the section byte; the device's status byte decides whether the reset is
        /// accepted.
        /// </summary>
        public ManagerResultBase ResetROMParametersToDefault(ROMSections section)
        {
            byte cc = 0x31;
            ManagerResultBase result = new ManagerResultBase();

            try
            {
                byte[] request = new byte[] { (byte)section };
                var resp = _commandManager.ExecuteCommand(cc, request);

                if (!resp.Success)
                {
                    result.Success = false;
                    result.Message = "Command execution failed: " + resp.Message;
                    result.MessageCode = resp.MessageCode;
                    return result;
                }
                if (!CheckResponseHeader(resp.RawData, cc, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = MessageCodes.GENERAL_RESPONSE_INVALID;
                    return result;
                }
                if (status != 0)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Exception during ResetROMParametersToDefault: " + ex.Message;
                result.MessageCode = MessageCodes.GENERAL_EXCEPTION;
            }

            return result;
        }

        /// <summary>
        /// Requests an inventory and decodes a variable number of tag records from one reply. The
        /// two flags both shape the request and tell the parser which optional fields each record
        /// carries, so they must describe what the device actually returns.
        /// </summary>
        public ManagerResult<InventoryData> GetInventory(bool includeAntenna, bool includeRSSI)
        {
            byte cc = 0x18;
            ManagerResult<InventoryData> result = new ManagerResult<InventoryData>();

            try
            {
                // Byte 0 requests the antenna field and byte 1 the RSSI field, each 0x01 when
                // wanted.
                byte[] request = new byte[] { 0x00, 0x00 };

                if (includeAntenna)
                {
                    request[0] = 0x01;
                }

                if (includeRSSI)
                {
                    request[1] = 0x01;
                }

                var resp = _commandManager.ExecuteCommand(cc, request);

                if (!resp.Success)
                {
                    result.Success = false;
                    result.Message = "Command execution failed: " + resp.Message;
                    result.MessageCode = resp.MessageCode;
                    return result;
                }
                if (!CheckResponseHeader(resp.RawData, cc, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = MessageCodes.GENERAL_RESPONSE_INVALID;
                    return result;
                }
                if (status != 0)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }

                // Record layout: one byte with the EPC length in words, the EPC bytes, then an
                // antenna byte and an RSSI byte if requested. With antenna only, the payload 02 AA
                // BB CC DD 01 gives one tag with EPC AABBCCDD on antenna 1.
                int offset = ResponseOffset;
                InventoryData data = new InventoryData();

                // A payload with no bytes after the header yields an empty tag list with Success
                // true.
                while (offset < resp.RawData.Length)
                {
                    if (offset >= resp.RawData.Length)
                        break; // Verhindert out-of-range

                    // A length byte of 0 yields a tag with an empty EPC and uses up one byte, so
                    // parsing continues with the next byte as a new record.
                    int epcLength = resp.RawData[offset++] * 2;
                    // If the declared EPC runs past the end of the reply, the call fails with
                    // GENERAL_RESPONSE_EMPTY. The tags decoded so far are still returned in Data.
                    if (offset + epcLength > resp.RawData.Length)
                    {
                        result.Success = false;
                        result.Message = errorMessage;
                        result.MessageCode = MessageCodes.GENERAL_RESPONSE_EMPTY;
                        result.Data = data;
                        return result;
                    }

                    InventoryTagData tagData = new InventoryTagData
                    {
                        Epc = new byte[epcLength]
                    };
                    Array.Copy(resp.RawData, offset, tagData.Epc, 0, epcLength);
                    offset += epcLength;

                    // If a requested antenna or RSSI byte is missing, the loop stops without
                    // adding the current tag, and the call still reports success with the earlier
                    // tags.
                    if (includeAntenna)
                    {
                        if (offset >= resp.RawData.Length)
                            break;

                        tagData.AntennaNumber = resp.RawData[offset++];
                    }

                    if (includeRSSI)
                    {
                        if (offset >= resp.RawData.Length)
                            break;

                        tagData.Rssi = resp.RawData[offset++];
                    }

                    // Tags are added in reply order. Duplicate EPCs are not merged.
                    data.Tags.Add(tagData);
                }

                result.Success = true;
                result.Data = data;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Exception during GetInventory: " + ex.Message;
                result.MessageCode = MessageCodes.GENERAL_EXCEPTION;
            }

            return result;
        }

        /// <summary>
        /// Reads stored tag records from the device buffer, up to the given count, optionally
        /// deleting them on the device. The records use the same layout as the inventory reply, but
        /// here antenna and RSSI are always expected.
        /// </summary>
        public ManagerResult<InventoryData> ReadBufferData(byte maxRecords, bool deleteAfterReading)
        {
            byte cc = 0x06;
            ManagerResult<InventoryData> result = new ManagerResult<InventoryData>();

            try
            {
                // Byte 0 is the record limit passed through unchanged, and byte 1 is 0x01 when the
                // device should delete the records it returns.
                byte[] request = new byte[] { maxRecords, 0x00 };
                
                if (deleteAfterReading)
                {
                    request[1] = 0x01;
                }

                var resp = _commandManager.ExecuteCommand(cc, request);

                if (!resp.Success)
                {
                    result.Success = false;
                    result.Message = "Command execution failed: " + resp.Message;
                    result.MessageCode = resp.MessageCode;
                    return result;
                }
                if (!CheckResponseHeader(resp.RawData, cc, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = MessageCodes.GENERAL_RESPONSE_INVALID;
                    return result;
                }
                if (status != 0)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }

                // Each record is a word-count byte, the EPC, the antenna byte and the RSSI byte. A
                // payload of 01 AB CD 02 C8 gives one tag with EPC ABCD, antenna 2 and RSSI 0xC8.
                int offset = ResponseOffset;
                InventoryData data = new InventoryData();

                while (offset < resp.RawData.Length)
                {
                    if (offset >= resp.RawData.Length)
                        break; // Verhindert out-of-range

                    int epcLength = resp.RawData[offset++] * 2;
                    if (offset + epcLength > resp.RawData.Length)
                    {
                        result.Success = false;
                        result.Message = errorMessage;
                        result.MessageCode = MessageCodes.GENERAL_RESPONSE_EMPTY;
                        result.Data = data;
                        return result;
                    }

                    InventoryTagData tagData = new InventoryTagData
                    {
                        Epc = new byte[epcLength]
                    };
                    Array.Copy(resp.RawData, offset, tagData.Epc, 0, epcLength);
                    offset += epcLength;

                    // A record cut off after its EPC or its antenna byte ends parsing and is left
                    // out, while the result still reports success with the complete earlier
                    // records.
                    if (offset >= resp.RawData.Length)
                        break;

                    tagData.AntennaNumber = resp.RawData[offset++];

                    if (offset >= resp.RawData.Length)
                        break;

                    tagData.Rssi = resp.RawData[offset++];
                    data.Tags.Add(tagData);
                }

                result.Success = true;
                result.Data = data;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Exception during ReadBufferData: " + ex.Message;
                result.MessageCode = MessageCodes.GENERAL_EXCEPTION;
            }

            return result;
        }

        /// <summary>
        /// Asks how many records the device buffer holds and decodes the first four payload bytes
        /// as an unsigned 32-bit count.
        /// </summary>
        public ManagerResult<long> ReadBufferDataCount()
        {
            ManagerResult<long> result = new ManagerResult<long>();
            
            try
            {
                byte cc = 0x07;
                var resp = _commandManager.ExecuteCommand(cc);

                if (!resp.Success)
                {
                    result.Success = false;
                    result.Message = "Command execution failed: " + resp.Message;
                    result.MessageCode = resp.MessageCode;
                    return result;
                }
                if (!CheckResponseHeader(resp.RawData, cc, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = MessageCodes.GENERAL_RESPONSE_INVALID;
                    return result;
                }
                if (status != 0)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }

                // Four payload bytes are required, so a valid reply has at least 8 bytes. Any
                // further bytes are ignored.
                int minimalLength = 4;

                // Prüfe, ob genug Daten vorhanden
                if (resp.RawData.Length < ResponseOffset + minimalLength)
                {
                    result.Success = false;
                    result.Message = "ReadBufferDataCount payload missing.";
                    result.MessageCode = MessageCodes.GENERAL_RESPONSE_EMPTY;
                    return result;
                }
                // BitConverter uses the host's byte order, so on a little-endian host the bytes
                // 0x10 0x00 0x00 0x00 give 16. Storing the value in a long keeps the full unsigned
                // 32-bit range positive.
                long bufferDataCount = BitConverter.ToUInt32(resp.RawData.Skip(ResponseOffset).Take(4).ToArray(), 0);

                result.Success = true;
                result.Data = bufferDataCount;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.MessageCode = MessageCodes.GENERAL_EXCEPTION;
                result.Message = "Exception during ReadBufferDataCount: " + ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Sends the command with no payload; success only reflects the acknowledgement with status
        /// 0.
        /// </summary>
        public ManagerResultBase ResetBuffer()
        {
            byte cc = 0x08;
            ManagerResultBase result = new ManagerResultBase();

            try
            {
                var resp = _commandManager.ExecuteCommand(cc);

                if (!resp.Success)
                {
                    result.Success = false;
                    result.Message = "Command execution failed: " + resp.Message;
                    result.MessageCode = resp.MessageCode;
                    return result;
                }
                if (!CheckResponseHeader(resp.RawData, cc, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = MessageCodes.GENERAL_RESPONSE_INVALID;
                    return result;
                }
                if (status != 0)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Exception during ResetBuffer: " + ex.Message;
                result.MessageCode = MessageCodes.GENERAL_EXCEPTION;
            }
            return result;
        }

        /// <summary>
        /// Addresses a tag by its current EPC and writes a new EPC value, authorised by a four-byte
        /// password. Only the length and null checks below are done on the caller's side.
        /// </summary>
        public ManagerResultBase ProgramTagEpc(byte[] currentEpc, byte[] password, byte[] newEpcValue)
        {
            byte cc = 0x1E;
            ManagerResultBase result = new ManagerResultBase();

            try
            {
                // The password must be exactly 4 bytes and both EPCs non-empty. Nothing here
                // checks that the new EPC's length matches the current one.
                if (currentEpc == null || currentEpc.Length == 0 ||
                    password == null || password.Length != 4 ||
                    newEpcValue == null || newEpcValue.Length == 0)
                {
                    result.Success = false;
                    result.Message = "Invalid input parameters for ProgramTagEpc.";
                    result.MessageCode = MessageCodes.ILLEGAL_ARGUMENT;
                    return result;
                }

                // The EPC length is sent in words, as a two-byte big-endian value. A 12-byte EPC
                // gives 6, sent as 0x00 0x06.
                ushort currentEpcLength = (ushort)(currentEpc.Length / 2);

                List<byte> request = new List<byte>();
                request.Add((byte)((currentEpcLength >> 8) & 0xFF));
                request.Add((byte)(currentEpcLength & 0xFF));
                request.AddRange(currentEpc);
                request.AddRange(password);
                // The new EPC is appended last with no length prefix of its own.
                request.AddRange(newEpcValue);

                var resp = _commandManager.ExecuteCommand(cc, request.ToArray());

                if (!resp.Success)
                {
                    result.Success = false;
                    result.Message = "Command execution failed: " + resp.Message;
                    result.MessageCode = resp.MessageCode;
                    return result;
                }
                if (!CheckResponseHeader(resp.RawData, cc, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = MessageCodes.GENERAL_RESPONSE_INVALID;
                    return result;
                }
                if (status != 0)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Exception during ProgramTagEpc: " + ex.Message;
                result.MessageCode = MessageCodes.GENERAL_EXCEPTION;
            }

            return result;
        }

        /// <summary>
        /// Reads wordCount 16-bit words from one memory bank of the tag with the given EPC, and
        /// returns them as 2-byte blocks in reply order.
        /// </summary>
        public ManagerResult<TagData> ReadTagData(byte[] currentEpc, byte[] password, TagMemoryBank memoryBank, uint startAddress, byte wordCount)
        {
            byte cc = 0x19;
            ManagerResult<TagData> result = new ManagerResult<TagData>();

            try
            {
                // The word count must be between 1 and 64, and the password exactly 4 bytes.
                if (currentEpc == null || currentEpc.Length == 0 ||
                    password == null || password.Length != 4 ||
                    wordCount == 0 || wordCount > 64)
                {
                    result.Success = false;
                    result.Message = "Invalid input parameters for ReadTagData.";
                    result.MessageCode = MessageCodes.ILLEGAL_ARGUMENT;
                    return result;
                }

                // Request layout: the EPC length in words (two bytes, big-endian), the EPC, the
                // password, the bank byte, a four-byte big-endian start address and the word
                // count. For example, address 0x00000102 is sent as 00 00 01 02.
                ushort currentEpcLength = (ushort)(currentEpc.Length / 2);
                List<byte> request = new List<byte>();
                request.Add((byte)((currentEpcLength >> 8) & 0xFF));
                request.Add((byte)(currentEpcLength & 0xFF));
                request.AddRange(currentEpc);
                request.AddRange(password);
                request.Add((byte)memoryBank);
                request.Add((byte)((startAddress >> 24) & 0xFF));
                request.Add((byte)((startAddress >> 16) & 0xFF));
                request.Add((byte)((startAddress >> 8) & 0xFF));
                request.Add((byte)(startAddress & 0xFF));
                request.Add(wordCount);

                var resp = _commandManager.ExecuteCommand(cc, request.ToArray());

                if (!resp.Success)
                {
                    result.Success = false;
                    result.Message = "Command execution failed: " + resp.Message;
                    result.MessageCode = resp.MessageCode;
                    return result;
                }
                if (!CheckResponseHeader(resp.RawData, cc, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = MessageCodes.GENERAL_RESPONSE_INVALID;
                    return result;
                }
                if (status != 0)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }

                // Each word is 2 bytes, so reading 4 words needs at least 8 payload bytes after
                // the header.
                int expectedDataLength = 2 * wordCount;

                if (resp.RawData.Length < ResponseOffset + expectedDataLength)
                {
                    result.Success = false;
                    result.Message = "Empty or invalid reflected power response.";
                    result.MessageCode = MessageCodes.GENERAL_RESPONSE_EMPTY;
                    return result;
                }

                // An odd payload length cannot be split into whole words, so it is rejected before
                // the split loop, which reads two bytes per step.
                if ((resp.RawData.Length - ResponseOffset) % 2 != 0)
                {
                    result.Success = false;
                    result.Message = "ReadTagData command failed.";
                    result.MessageCode = MessageCodes.GENERAL_RESPONSE_EMPTY;
                    return result;
                }

                // Daten extrahieren
                List<byte[]> blockData = new List<byte[]>();
                // Splits the whole payload, not just wordCount words. If the device returns more
                // data than requested, more blocks than wordCount end up in the result.
                for (int i = ResponseOffset; i < resp.RawData.Length; i += 2)
                {
                    blockData.Add(new byte[] { resp.RawData[i], resp.RawData[i + 1] });
                }

                result.Success = true;
                result.Data = new TagData
                {
                    BlockData = blockData
                };

              
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Exception during ReadTagData: " + ex.Message;
                result.MessageCode = MessageCodes.GENERAL_EXCEPTION;
            }
            return result;
        }
        /// <summary>
        /// Writes a list of 16-bit words into one memory bank of the tag with the given EPC,
        /// starting at the given word address.
        /// </summary>
        public ManagerResultBase WriteTagData(
            byte[] currentEpc,
            byte[] password,
            TagMemoryBank memoryBank,
            uint startAddress,
            List<byte[]> listBlocksToWrite)
        {
            byte cc = 0x1A;
            ManagerResultBase result = new ManagerResultBase();

            try
            {
                // One to 64 blocks are allowed, each exactly 2 bytes; a single null or wrongly
                // sized block rejects the whole write before anything is sent.
                if (currentEpc == null || currentEpc.Length == 0 ||
                    password == null || password.Length != 4 ||
                    listBlocksToWrite == null || listBlocksToWrite.Count <= 0 || listBlocksToWrite.Count > 64 ||
                    listBlocksToWrite.Where(x => x == null || x.Length != 2).Count() > 0
                    )
                {
                    result.Success = false;
                    result.Message = "Invalid input parameters for WriteTagData.";
                    result.MessageCode = MessageCodes.ILLEGAL_ARGUMENT;
                    return result;
                }

                ushort currentEpcLength = (ushort)(currentEpc.Length / 2);

                List<byte> request = new List<byte>();
                request.Add((byte)((currentEpcLength >> 8) & 0xFF));
                request.Add((byte)(currentEpcLength & 0xFF));
                request.AddRange(currentEpc);
                request.AddRange(password);
                request.Add((byte)memoryBank);
                request.Add((byte)((startAddress >> 24) & 0xFF));
                request.Add((byte)((startAddress >> 16) & 0xFF));
                request.Add((byte)((startAddress >> 8) & 0xFF));
                request.Add((byte)(startAddress & 0xFF));

                // The count byte is the number of blocks, which is the number of words, not bytes.
                // For example, three blocks send a count of 3 followed by 6 data bytes.
                byte writeWordCount = (byte)listBlocksToWrite.Count;
                request.Add(writeWordCount);

                // The blocks are joined in list order, so the first block goes to the start
                // address and each next block to the following word.
                List<byte> data = new List<byte>();
                foreach (var block in listBlocksToWrite)
                {
                    data.AddRange(block);
                }

                request.AddRange(data);

                var resp = _commandManager.ExecuteCommand(cc, request.ToArray());

                if (!resp.Success)
                {
                    result.Success = false;
                    result.Message = "Command execution failed: " + resp.Message;
                    result.MessageCode = resp.MessageCode;
                    return result;
                }
                if (!CheckResponseHeader(resp.RawData, cc, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = MessageCodes.GENERAL_RESPONSE_INVALID;
                    return result;
                }
                if (status != 0)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Exception during WriteTagData: " + ex.Message;
                result.MessageCode = MessageCodes.GENERAL_EXCEPTION;
            }

            return result;
        }
        /// <summary>
        /// Sends the tag's EPC with its kill password, using the same EPC-length prefix as the
        /// other tag commands. Success means only that the device returned status 0.
        /// </summary>
        public ManagerResultBase KillTag(byte[] currentEpc, byte[] killPassword)
        {
            byte cc = 0x1C;
            ManagerResultBase result = new ManagerResultBase();

            try
            {
                if (currentEpc == null || currentEpc.Length == 0 ||
                    killPassword == null || killPassword.Length != 4)
                {
                    result.Success = false;
                    result.Message = "Invalid input parameters for KillTag.";
                    result.MessageCode = MessageCodes.ILLEGAL_ARGUMENT;
                    return result;
                }

                // The length is in words, as a big-endian two-byte value; a 12-byte EPC is sent as
                // 0x00 0x06, followed by the EPC and the 4-byte password.
                ushort currentEpcLength = (ushort)(currentEpc.Length / 2);

                List<byte> request = new List<byte>();
                request.Add((byte)((currentEpcLength >> 8) & 0xFF));
                request.Add((byte)(currentEpcLength & 0xFF));
                request.AddRange(currentEpc);
                request.AddRange(killPassword);

                var resp = _commandManager.ExecuteCommand(cc, request.ToArray());

                if (!resp.Success)
                {
                    result.Success = false;
                    result.Message = "Command execution failed: " + resp.Message;
                    result.MessageCode = resp.MessageCode;
                    return result;
                }
                if (!CheckResponseHeader(resp.RawData, cc, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = MessageCodes.GENERAL_RESPONSE_INVALID;
                    return result;
                }
                if (status != 0)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Exception during KillTag: " + ex.Message;
                result.MessageCode = MessageCodes.GENERAL_EXCEPTION;
            }

            return result;
        }

        /// <summary>
        /// Validates the four-byte header that every command reply starts with. It returns the
        /// status byte through an out parameter, and on failure it returns an explanation instead.
        /// Callers must check the returned bool before trusting status, and only check the status
        /// for zero themselves.
        /// </summary>
        private bool CheckResponseHeader(byte[] response, byte expectedCommandCode, out byte status, out string errorMessage)
        {
            errorMessage = null;
            // The status starts at 0xFF, so a rejected header never leaves a status of 0 that
            // could be mistaken for success.
            status = 0xFF;

            if (response == null || response.Length < 4)
            {
                errorMessage = "Response too short.";
                return false;
            }

            // The declared length is little-endian and counts every byte after the two length
            // bytes. A 6-byte reply must therefore start with 0x04 0x00. Request length fields
            // elsewhere in this class are written big-endian.
            ushort declaredLength = (ushort)(response[0] | (response[1] << 8));

            if (declaredLength != response.Length - 2)
            {
                errorMessage = $"Declared length mismatch: expected {declaredLength}, got {response.Length - 2}.";
                return false;
            }

            // The command echo must match, so a reply meant for a different command is rejected
            // even if its length is right.
            if (response[2] != expectedCommandCode)
            {
                errorMessage = $"Unexpected command code in response. Expected 0x{expectedCommandCode:X2}, got 0x{response[2]:X2}.";
                return false;
            }

            // Only the header is checked here. Payload length rules are enforced by each caller,
            // based on what it decodes.
            status = response[3];
            return true;
        }

    }
}
