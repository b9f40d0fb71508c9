using System.Net;
using System.Net.Sockets;

namespace ZensaTiaUhfReader.Tests
{
    // A peer on loopback that answers the request frames with the given bytes in turn, the last for all after it, for answers the stand-in never gives
    public sealed class FakeReader : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public FakeReader(params byte[][] answers)
        {
            _listener.Start();
            Task.Run(() =>
            {
                using TcpClient client = _listener.AcceptTcpClient();
                NetworkStream stream = client.GetStream();
                byte[] header = new byte[2];
                int requests = 0;
                // Gives fewer than 2 bytes once the client closes, which ends the loop without an
                // exception.
                while (stream.ReadAtLeast(header, 2, false) == 2)
                {
                    // The request body is read and thrown away, because the answer never depends
                    // on it.
                    stream.ReadExactly(new byte[header[0] | header[1] << 8]);
                    // Index is clamped, so with two answers requests 0, 1, 2, 3 get answers 0, 1,
                    // 1, 1.
                    stream.Write(answers[Math.Min(requests++, answers.Length - 1)]);
                }
            });
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Dispose() => _listener.Stop();
    }
}
