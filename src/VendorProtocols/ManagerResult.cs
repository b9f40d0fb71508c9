namespace VelmeTo.Library.VendorProtocols
{
    public class ManagerResultBase
    {
        public bool Success { get; set; }

        public string? Message { get; set; }

        // A MessageCodes value, or the device's status byte
        public int MessageCode { get; set; }
    }

    public class ManagerResult<T> : ManagerResultBase
    {
        public T? Data { get; set; }
    }

    // Negative, so that they never equal a device status byte (0-255)
    public static class MessageCodes
    {
        public const int GENERAL_EXCEPTION = -1;
        public const int ILLEGAL_ARGUMENT = -2;
        public const int GENERAL_RESPONSE_INVALID = -3;
        public const int GENERAL_RESPONSE_EMPTY = -4;
        public const int NOT_CONNECTED = -5;
        public const int RESPONSE_TIMEOUT = -6;
    }

    public class CommandExecutionOptions
    {
        public int ReceiveTimeoutMs { get; set; }
    }

    public class CommandResponse : ManagerResultBase
    {
        // The whole answer frame, length bytes included
        public byte[] RawData { get; set; } = [];
    }
}
