/*
 * Holds the data types passed between the reader manager and its callers. These include inventory
 * results and per-tag events, firmware version, reflected power and tag memory results, and the
 * byte-backed selectors for tag memory banks and ROM sections. IROMParameters lets callers define
 * the layout of a ROM section as bytes.
 */
using System;
using System.Collections.Generic;

namespace VelmeTo.Library.DeviceProtocols.Vendors.ZensaTia.ZensaTiaUhfReader
{
    public class InventoryTagData
    {
        /// <summary>
        /// Collections and arrays default to empty, so a freshly made result never holds null
        /// there.
        /// </summary>
        public byte[] Epc { get; set; } = [];

        public byte AntennaNumber { get; set; }

        public byte Rssi { get; set; }
    }

    public class InventoryData
    {
        public List<InventoryTagData> Tags { get; set; } = new List<InventoryTagData>();
    }

    public class TagReceivedEventArgs : EventArgs
    {
        public TagReceivedEventArgs(InventoryTagData tagData)
        {
            TagData = tagData;
        }

        public InventoryTagData TagData { get; }
    }

    public class FirmwareVersionData
    {
        public string Version { get; set; } = "";
    }

    public class ReflectedPowerData
    {
        // dB
        public decimal ReturnLoss { get; set; }
    }

    public class TagData
    {
        // One word (2 bytes) per block
        public List<byte[]> BlockData { get; set; } = new List<byte[]>();
    }

    /// <summary>
    /// The four values follow the memory bank numbering of EPC Gen2 tags and fit in one byte.
    /// </summary>
    public enum TagMemoryBank : byte
    {
        Reserved = 0,
        Epc = 1,
        Tid = 2,
        User = 3
    }

    public enum ROMSections : byte
    {
        General = 0,
        Rf = 1,
        Network = 2
    }

    // Implemented by the caller of ReadROMParameters<T>/WriteROMParameters<T>
    public interface IROMParameters
    {
        /// <summary>
        /// ToBytes and LoadFromBytes convert the section to and from raw bytes. GetExpectedLength
        /// gives the byte count for the section.
        /// </summary>
        byte[] ToBytes();

        int GetExpectedLength();

        void LoadFromBytes(byte[] data);
    }
}
