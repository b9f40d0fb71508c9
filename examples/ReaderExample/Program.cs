// A caller of DefaultUhfReaderManager: ReaderExample <address> <port>, or ReaderExample <serial port name> [baud rate]
using VelmeTo.Library.DeviceProtocols.Vendors.ZensaTia.ZensaTiaUhfReader;
using VelmeTo.Library.Senders;
using VelmeTo.Library.VendorProtocols;
using System;
using System.Net;

// With no arguments it prints usage and exits with code 2. A failed connect exits with 1, and a
// run that gets past connecting exits with 0 even when a call below failed.
if (args.Length == 0)
{
    Console.Error.WriteLine("Usage: ReaderExample <address> <port> | ReaderExample <serial port name> [baud rate]");
    return 2;
}

// An argument that parses as an IP address selects TCP, and args[1] must then hold the port, or
// int.Parse throws. Anything else is taken as a serial port name, e.g. "COM3" alone gives serial
// at 115200 baud.
ISenderConfig config = IPAddress.TryParse(args[0], out _)
    ? new SenderConfigTcp { IpAddress = args[0], Port = int.Parse(args[1]) }
    : new SenderConfigSerial { PortName = args[0], BaudRate = args.Length > 1 ? int.Parse(args[1]) : 115200 };

var reader = new DefaultUhfReaderManager(config);
if (!reader.Connect())
{
    Console.Error.WriteLine("Could not connect to the reader at " + string.Join(' ', args) + ".");
    return 1;
}

ManagerResult<string> productCode = reader.GetProductCode();
Console.WriteLine(productCode.Success ? "Product code: " + productCode.Data : Failure("GetProductCode", productCode));

ManagerResult<FirmwareVersionData> firmwareVersion = reader.GetFirmwareVersion();
// Data is dereferenced with ! only on the branch where Success is true.
Console.WriteLine(firmwareVersion.Success ? "Firmware version: " + firmwareVersion.Data!.Version : Failure("GetFirmwareVersion", firmwareVersion));

// Both flags ask for each tag's antenna number and RSSI along with its EPC.
ManagerResult<InventoryData> inventory = reader.GetInventory(true, true);
if (inventory.Success)
{
    Console.WriteLine($"Inventory: {inventory.Data!.Tags.Count} tag(s)");
    foreach (InventoryTagData tag in inventory.Data.Tags)
    {
        // Convert.ToHexString gives uppercase hex, e.g. EPC bytes E2 00 print as "E200".
        Console.WriteLine($"  EPC {Convert.ToHexString(tag.Epc)}  antenna {tag.AntennaNumber}  RSSI {tag.Rssi}");
    }
}
else
{
    Console.WriteLine(Failure("GetInventory", inventory));
}

reader.Disconnect();
return 0;

// Common failure line, e.g. "GetInventory failed: No answer ... (MessageCode -6)" for a timeout.
static string Failure(string call, ManagerResultBase result) => $"{call} failed: {result.Message} (MessageCode {result.MessageCode})";
