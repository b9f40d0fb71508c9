// Starts the reader's stand-in (see ReaderStub.cs):
// ZensaTiaReaderStub <address> <port> [--product-code TEXT] [--firmware-version TEXT] [EPC:ANTENNA:RSSI ...]
using System.Net;
using ZensaTiaReaderStub;

if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: ZensaTiaReaderStub <address> <port> [--product-code TEXT] [--firmware-version TEXT] [EPC:ANTENNA:RSSI ...]");
    return 2;
}

var stub = new ReaderStub(IPAddress.Parse(args[0]), int.Parse(args[1]));
for (int i = 2; i < args.Length; i++)
{
    if (args[i] == "--product-code")
    {
        stub.ProductCode = args[++i];
    }
    else if (args[i] == "--firmware-version")
    {
        stub.FirmwareVersion = args[++i];
    }
    else
    {
        string[] parts = args[i].Split(':');
        stub.Tags.Add(new StubTag(Convert.FromHexString(parts[0]), byte.Parse(parts[1]), byte.Parse(parts[2])));
    }
}

stub.Start();
Console.WriteLine($"ZensaTia reader stand-in on {args[0]}:{stub.Port} with {stub.Tags.Count} tag(s)");
Thread.Sleep(Timeout.Infinite);
return 0;
