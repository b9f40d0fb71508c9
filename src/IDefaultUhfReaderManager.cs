/*
 * Defines the operations a UHF tag reader manager offers: connecting and disconnecting, device
 * identity and firmware, device reset and activation, antenna tuning and reflected power, ROM
 * parameter sections, live inventory and the stored tag buffer, and reading, writing,
 * re-programming and killing single tags addressed by their current EPC. Each operation reports
 * its outcome as a ManagerResultBase, or as a ManagerResult<T> whose Data holds the answer, with
 * Success, Message and MessageCode. The example program calls Connect first and checks Success
 * before touching Data.
 */
using VelmeTo.Library.Senders;
using VelmeTo.Library.VendorProtocols;
using System;
using System.Collections.Generic;

namespace VelmeTo.Library.DeviceProtocols.Vendors.ZensaTia.ZensaTiaUhfReader
{
    public interface IDefaultUhfReaderManager
    {
        /// <summary>
        /// This event and SpontaneousListenerEnabled carry the same names and types as those on
        /// DefaultCommandManager, where they deliver frames that answer no pending command.
        /// </summary>
        event EventHandler<SenderMessageReceivedEventArgs>? SpontaneousMessage;
        event EventHandler<TagReceivedEventArgs>? TagReceived;

        bool Connect();
        bool Disconnect();
        bool IsConnected { get; }
        bool SpontaneousListenerEnabled { get; set; }

        ManagerResult<string> GetProductCode();
        ManagerResult<string> GetSerialNumber();
        ManagerResult<FirmwareVersionData> GetFirmwareVersion();
        ManagerResultBase FirmwareUpdate(byte[] binaryByteCode, Action<int> progressCallback);
        ManagerResultBase FirmwareUpdateStandard(byte[] binaryByteCode, Action<int> progressCallback);
        ManagerResultBase DeviceReset();
        ManagerResultBase SetDeviceActivationState(bool isActive);
        ManagerResult<ReflectedPowerData> ReadReflectedPower(byte antennaNumber);
        ManagerResultBase PerformAntennasAutotuning();
        /// <summary>
        /// The IROMParameters and new() constraints let an implementation create a T itself and
        /// convert it to and from the section's raw bytes.
        /// </summary>
        ManagerResultBase WriteROMParameters<T>(ROMSections section, T data) where T : IROMParameters, new();
        ManagerResult<T> ReadROMParameters<T>(ROMSections section) where T : IROMParameters, new();
        ManagerResultBase ResetROMParametersToDefault(ROMSections section);
        ManagerResult<InventoryData> GetInventory(bool includeAntenna, bool includeRSSI);
        /// <summary>
        /// maxRecords is a byte, so one call asks for at most 255 records.
        /// </summary>
        ManagerResult<InventoryData> ReadBufferData(byte maxRecords, bool deleteAfterReading);
        ManagerResult<long> ReadBufferDataCount();
        ManagerResultBase ResetBuffer();
        ManagerResultBase ProgramTagEpc(byte[] currentEpc, byte[] password, byte[] newEpcValue);
        /// <summary>
        /// The returned TagData.BlockData holds one 2-byte word per block.
        /// </summary>
        ManagerResult<TagData> ReadTagData(byte[] currentEpc, byte[] password, TagMemoryBank memoryBank, uint startAddress, byte wordCount);
        ManagerResultBase WriteTagData(byte[] currentEpc, byte[] password, TagMemoryBank memoryBank, uint startAddress, List<byte[]> listBlocksToWrite);
        ManagerResultBase KillTag(byte[] currentEpc, byte[] killPassword);
    }
}
