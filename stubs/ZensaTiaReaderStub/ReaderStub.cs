// Stand-in for the ZensaTia UHF RFID reader, a device these machines lack; it is not the device rebuilt.
// It answers the reader's frames ([length, 2 bytes LE][command code][data]) on a TCP port of a loopback address
// from its own state, and takes firmware images by HTTP POST /ota_update_app on port 80 of the same address.
// A serial reader is this stand-in behind socat (a pty linked to its TCP port).
//
// Status codes (the byte after the command code in an answer):
//   0x00 done
//   0x01 unknown command code
//   0x02 malformed request
//   0x03 no tag with that EPC in the field
//   0x04 wrong access or kill password (or a kill password of zero)
//   0x05 memory bank or word address outside the tag's memory
//   0x06 unknown ROM section
//   0x07 unknown antenna
//   0x08 firmware chunk out of order
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ZensaTiaReaderStub
{
    public class StubTag
    {
        public StubTag(byte[] epc, byte antenna, byte rssi)
        {
            // Reserved (kill password in words 0-1, access password in words 2-3), EPC, TID, User
            Banks = [new byte[8], epc, [0xE2, 0x80, 0x11, 0x05, 0, 0, 0, 0, 0, 0, 0, 0], new byte[32]];
            Antenna = antenna;
            Rssi = rssi;
        }

        public byte[][] Banks { get; }

        public byte[] Epc => Banks[1];

        public byte Antenna { get; }

        public byte Rssi { get; }
    }

    public class ReaderStub : IDisposable
    {
        private const byte StatusDone = 0x00;
        private const byte StatusUnknownCommand = 0x01;
        private const byte StatusMalformed = 0x02;
        private const byte StatusNoTag = 0x03;
        private const byte StatusWrongPassword = 0x04;
        private const byte StatusOutsideBank = 0x05;
        private const byte StatusUnknownSection = 0x06;
        private const byte StatusUnknownAntenna = 0x07;
        private const byte StatusChunkOutOfOrder = 0x08;

        private static readonly Dictionary<byte, byte[]> DefaultRomSections = new Dictionary<byte, byte[]>
        {
            { 0, [0x01, 0x00, 0x00, 0x0A, 0x00, 0x00, 0x00, 0x00] },
            { 1, [0x1E, 0x1E, 0x1E, 0x1E, 0x00, 0x00, 0x00, 0x00] },
            { 2, [0x13, 0x88, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00] }
        };

        // Return loss per antenna in 0.1 dB
        private readonly Dictionary<byte, ushort> _returnLoss = new Dictionary<byte, ushort> { { 1, 185 }, { 2, 172 }, { 3, 201 }, { 4, 160 } };
        private readonly Dictionary<byte, byte[]> _romSections = new Dictionary<byte, byte[]>(DefaultRomSections);
        private readonly List<byte[]> _buffer = new List<byte[]>();
        private readonly List<byte> _upload = new List<byte>();
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly object _lock = new object();
        private readonly TcpListener _listener;
        private readonly HttpListener _httpListener = new HttpListener();
        private int _nextChunk;

        public ReaderStub(IPAddress address, int port)
        {
            _listener = new TcpListener(address, port);
            _httpListener.Prefixes.Add($"http://{address}:80/");
        }

        public string ProductCode { get; set; } = "ZT-UHF-R1";

        public string FirmwareVersion { get; set; } = "1.0.0";

        // The tags in the field
        public List<StubTag> Tags { get; } = new List<StubTag>();

        // The image of the last firmware update
        public byte[] FirmwareImage { get; private set; } = [];

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Start()
        {
            _listener.Start();
            new Thread(AcceptClients) { IsBackground = true }.Start();
            try
            {
                _httpListener.Start();
                new Thread(ServeUploads) { IsBackground = true }.Start();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Firmware upload by HTTP not served: " + ex.Message);
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            _httpListener.Close();
            lock (_lock)
            {
                _clients.ForEach(client => client.Dispose());
            }
        }

        private void AcceptClients()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    lock (_lock)
                    {
                        _clients.Add(client);
                    }
                    new Thread(() => ServeClient(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // Stopped
            }
        }

        private void ServeClient(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                byte[] header = new byte[2];
                while (true)
                {
                    stream.ReadExactly(header);
                    byte[] request = new byte[header[0] | header[1] << 8];
                    stream.ReadExactly(request);
                    if (request.Length == 0)
                    {
                        continue;
                    }

                    var reports = new List<byte[]>();
                    byte[] answer;
                    lock (_lock)
                    {
                        answer = Answer(request[0], request[1..], reports);
                    }
                    Send(stream, request[0], answer);
                    reports.ForEach(report => Send(stream, 0x01, report));
                }
            }
            catch (Exception)
            {
                // The client is gone
            }
            client.Dispose();
        }

        private static void Send(Stream stream, byte commandCode, byte[] body)
        {
            byte[] frame = [(byte)(body.Length + 1), (byte)((body.Length + 1) >> 8), commandCode, .. body];
            stream.Write(frame);
        }

        private static byte[] Done(params byte[] payload) => [StatusDone, .. payload];

        // [EPC words][EPC], then the antenna and the RSSI where asked
        private static byte[] Record(StubTag tag, bool includeAntenna, bool includeRssi)
        {
            var record = new List<byte> { (byte)(tag.Epc.Length / 2) };
            record.AddRange(tag.Epc);
            if (includeAntenna)
            {
                record.Add(tag.Antenna);
            }
            if (includeRssi)
            {
                record.Add(tag.Rssi);
            }
            return record.ToArray();
        }

        private byte[] Answer(byte commandCode, byte[] data, List<byte[]> reports)
        {
            try
            {
                switch (commandCode)
                {
                    case 0xE9:
                        return Done(Encoding.ASCII.GetBytes(ProductCode));
                    case 0x34:
                        return Done(Encoding.ASCII.GetBytes(FirmwareVersion));
                    case 0x33:
                        return FirmwareChunk(data);
                    case 0x30:
                        _buffer.Clear();
                        return Done();
                    case 0x39:
                        // Active: each tag in the field is reported once; inactive: nothing more to report
                        if (data[0] == 0x01)
                        {
                            reports.AddRange(Tags.Select(tag => Record(tag, true, true)));
                            _buffer.AddRange(reports);
                        }
                        return Done();
                    case 0xFE:
                        return _returnLoss.TryGetValue(data[0], out ushort returnLoss) ? Done((byte)(returnLoss >> 8), (byte)returnLoss) : [StatusUnknownAntenna];
                    case 0xD4:
                        return Done();
                    case 0x3D:
                    case 0x31:
                        if (!DefaultRomSections.ContainsKey(data[0]))
                        {
                            return [StatusUnknownSection];
                        }
                        _romSections[data[0]] = commandCode == 0x3D ? data[1..] : DefaultRomSections[data[0]];
                        return Done();
                    case 0x3E:
                        return _romSections.TryGetValue(data[0], out byte[]? parameters) ? Done(parameters) : [StatusUnknownSection];
                    case 0x18:
                        var inventory = new List<byte>();
                        foreach (StubTag tag in Tags)
                        {
                            inventory.AddRange(Record(tag, data[0] == 0x01, data[1] == 0x01));
                            _buffer.Add(Record(tag, true, true));
                        }
                        return Done(inventory.ToArray());
                    case 0x06:
                        int count = Math.Min(data[0], _buffer.Count);
                        byte[] records = _buffer.Take(count).SelectMany(record => record).ToArray();
                        if (data[1] == 0x01)
                        {
                            _buffer.RemoveRange(0, count);
                        }
                        return Done(records);
                    case 0x07:
                        return Done(BitConverter.GetBytes((uint)_buffer.Count));
                    case 0x08:
                        _buffer.Clear();
                        return Done();
                    case 0x1E:
                    case 0x19:
                    case 0x1A:
                    case 0x1C:
                        return TagCommand(commandCode, data);
                    default:
                        return [StatusUnknownCommand];
                }
            }
            catch (ArgumentException)
            {
                return [StatusMalformed];
            }
            catch (IndexOutOfRangeException)
            {
                return [StatusMalformed];
            }
        }

        // [chunk index, 2 bytes BE][bytes], from 0 up, then FF FF
        private byte[] FirmwareChunk(byte[] data)
        {
            int index = data[0] << 8 | data[1];
            if (index == 0xFFFF && _nextChunk > 0)
            {
                FirmwareImage = _upload.ToArray();
                _nextChunk = 0;
                return Done();
            }
            if (index == 0)
            {
                _upload.Clear();
                _nextChunk = 0;
            }
            if (index != _nextChunk)
            {
                return [StatusChunkOutOfOrder];
            }
            _upload.AddRange(data[2..]);
            _nextChunk++;
            return Done();
        }

        // [EPC words, 2 BE][EPC][password, 4], then for 0x1E the new EPC, for 0x19/0x1A [bank][start word, 4 BE][word count] (0x1A: the words)
        private byte[] TagCommand(byte commandCode, byte[] data)
        {
            int offset = 2 + (data[0] << 8 | data[1]) * 2;
            byte[] epc = data[2..offset];
            byte[] password = data[offset..(offset + 4)];
            offset += 4;

            StubTag? tag = Tags.Find(candidate => candidate.Epc.SequenceEqual(epc));
            if (tag == null)
            {
                return [StatusNoTag];
            }

            byte[] killPassword = tag.Banks[0][0..4];
            byte[] accessPassword = tag.Banks[0][4..8];
            if (commandCode == 0x1C)
            {
                if (killPassword.All(b => b == 0) || !password.SequenceEqual(killPassword))
                {
                    return [StatusWrongPassword];
                }
                Tags.Remove(tag);
                return Done();
            }
            if (accessPassword.Any(b => b != 0) && !password.SequenceEqual(accessPassword))
            {
                return [StatusWrongPassword];
            }
            if (commandCode == 0x1E)
            {
                byte[] newEpc = data[offset..];
                if (newEpc.Length == 0 || newEpc.Length % 2 != 0)
                {
                    return [StatusMalformed];
                }
                tag.Banks[1] = newEpc;
                return Done();
            }

            byte bank = data[offset];
            long start = 2L * (uint)(data[offset + 1] << 24 | data[offset + 2] << 16 | data[offset + 3] << 8 | data[offset + 4]);
            int length = 2 * data[offset + 5];
            if (bank > 3 || start + length > tag.Banks[bank].Length)
            {
                return [StatusOutsideBank];
            }
            if (commandCode == 0x19)
            {
                return Done(tag.Banks[bank][(int)start..(int)(start + length)]);
            }
            data[(offset + 6)..(offset + 6 + length)].CopyTo(tag.Banks[bank], start);
            return Done();
        }

        private void ServeUploads()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = _httpListener.GetContext();
                    var body = new MemoryStream();
                    context.Request.InputStream.CopyTo(body);
                    if (context.Request.Url?.AbsolutePath != "/ota_update_app")
                    {
                        context.Response.StatusCode = 404;
                    }
                    else if (context.Request.HttpMethod != "POST" || body.Length == 0)
                    {
                        context.Response.StatusCode = 400;
                    }
                    else
                    {
                        lock (_lock)
                        {
                            FirmwareImage = body.ToArray();
                        }
                    }
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // Stopped
            }
        }
    }
}
