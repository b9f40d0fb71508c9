using System.Net;
using System.Net.Sockets;

namespace ZensaTiaUhfReader.Tests
{
    // A peer on loopback that answers every request frame with the same bytes, for answers the stand-in never gives
    public sealed class FakeReader : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public FakeReader(byte[] answer)
        {
            _listener.Start();
            Task.Run(() =>
            {
                using TcpClient client = _listener.AcceptTcpClient();
                NetworkStream stream = client.GetStream();
                byte[] header = new byte[2];
                while (stream.ReadAtLeast(header, 2, false) == 2)
                {
                    stream.ReadExactly(new byte[header[0] | header[1] << 8]);
                    stream.Write(answer);
                }
            });
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Dispose() => _listener.Stop();
    }
}
