/*
 * Checks the data and status that each call brings back from a ReaderStub holding two tags, and
 * uses a FakeReader where the test needs answers the stub never gives. xUnit builds a new instance
 * for each test, so every test gets its own stub on a free port, a connected reader, and untouched
 * tags, buffer and ROM sections. A device status byte shows up as MessageCode, while the negative
 * MessageCodes values can never be a status byte.
 */
using System.Net;
using System.Net.Sockets;
using VelmeTo.Library.DeviceProtocols.Vendors.ZensaTia.ZensaTiaUhfReader;
using VelmeTo.Library.Senders;
using VelmeTo.Library.VendorProtocols;
using ZensaTiaReaderStub;

namespace ZensaTiaUhfReader.Tests
{
    // Every public call of DefaultUhfReaderManager over TCP against the reader's stand-in
    public class ReaderTests : IDisposable
    {
        /// <summary>
        /// 12 bytes, which is 6 words in the stub's records; EpcB has 6 bytes, which is 3 words.
        /// </summary>
        private static readonly byte[] EpcA = Convert.FromHexString("E2000017221101441890ABCD");
        private static readonly byte[] EpcB = Convert.FromHexString("3000AABBCCDD");
        private static readonly byte[] NoPassword = new byte[4];

        private readonly ReaderStub _stub = new ReaderStub(IPAddress.Loopback, 0);
        private readonly DefaultUhfReaderManager _reader;

        /// <summary>
        /// Port 0 lets the system pick a free port, and the listener's endpoint holds that port
        /// only after Start.
        /// </summary>
        public ReaderTests()
        {
            _stub.ProductCode = "ZT-R2000";
            _stub.FirmwareVersion = "2.4.1";
            _stub.Tags.Add(new StubTag(EpcA, 1, 200));
            _stub.Tags.Add(new StubTag(EpcB, 2, 150));
            _stub.Start();
            _reader = new DefaultUhfReaderManager(new SenderConfigTcp { IpAddress = "127.0.0.1", Port = _stub.Port });
            Assert.True(_reader.Connect());
        }

        public void Dispose()
        {
            _reader.Disconnect();
            _stub.Dispose();
        }

        /// <summary>
        /// Hands its bytes through unchanged in both directions and expects 8 of them, the size of
        /// each of the stub's ROM sections.
        /// </summary>
        private class TestRomParameters : IROMParameters
        {
            public byte[] Bytes { get; set; } = new byte[8];

            public byte[] ToBytes() => Bytes;

            public int GetExpectedLength() => 8;

            public void LoadFromBytes(byte[] data) => Bytes = data;
        }

        [Fact]
        public void ConnectsAndDisconnects()
        {
            Assert.True(_reader.IsConnected);
            Assert.True(_reader.Disconnect());
            Assert.False(_reader.IsConnected);
            Assert.True(_reader.Connect());
            Assert.True(_reader.GetProductCode().Success);

            // Takes a free port and releases it at once, so nothing listens there and Connect is
            // refused.
            var unused = new TcpListener(IPAddress.Loopback, 0);
            unused.Start();
            int port = ((IPEndPoint)unused.LocalEndpoint).Port;
            unused.Stop();
            var nowhere = new DefaultUhfReaderManager(new SenderConfigTcp { IpAddress = "127.0.0.1", Port = port });
            Assert.False(nowhere.Connect());
            Assert.False(nowhere.IsConnected);
        }

        [Fact]
        public void ReadsProductCodeAndFirmwareVersion()
        {
            Assert.Equal("ZT-R2000", _reader.GetProductCode().Data);
            Assert.Equal("2.4.1", _reader.GetFirmwareVersion().Data!.Version);
        }

        [Fact]
        public void FirmwareUpdateStandardOverTcpSendsChunksOf2500Bytes()
        {
            // In chunks of 2500, 3000 bytes make two chunks of 2500 and 500. The progress values
            // 50 and 100 count chunks, one and two of two, not bytes (2500 of 3000 would give 83).
            // The stub sets FirmwareImage only when the end chunk FF FF arrives.
            byte[] image = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            var progress = new List<int>();
            Assert.True(_reader.FirmwareUpdateStandard(image, progress.Add).Success);
            Assert.Equal(image, _stub.FirmwareImage);
            Assert.Equal([50, 100], progress);
        }

        [Fact]
        public void ActivationReportsTagsAndResetClearsTheBuffer()
        {
            // Activation puts one record per tag into the stub's buffer, two here, and
            // deactivation adds none.
            Assert.True(_reader.SetDeviceActivationState(true).Success);
            Assert.Equal(2, _reader.ReadBufferDataCount().Data);
            Assert.True(_reader.SetDeviceActivationState(false).Success);
            Assert.True(_reader.DeviceReset().Success);
            Assert.Equal(0, _reader.ReadBufferDataCount().Data);
        }

        [Fact]
        public void ReadsReflectedPowerAndTunesAntennas()
        {
            // The stub keeps 185 for antenna 1, in tenths of a dB, which reads as 18.5. Antenna 9
            // has no entry, so the stub's status 0x07 becomes MessageCode.
            Assert.Equal(18.5m, _reader.ReadReflectedPower(1).Data!.ReturnLoss);
            ManagerResult<ReflectedPowerData> unknownAntenna = _reader.ReadReflectedPower(9);
            Assert.False(unknownAntenna.Success);
            Assert.Equal(0x07, unknownAntenna.MessageCode);
            Assert.True(_reader.PerformAntennasAutotuning().Success);
        }

        [Fact]
        public void WritesReadsAndResetsROMParameters()
        {
            byte[] defaults = _reader.ReadROMParameters<TestRomParameters>(ROMSections.Rf).Data!.Bytes;
            byte[] written = [1, 2, 3, 4, 5, 6, 7, 8];
            Assert.True(_reader.WriteROMParameters(ROMSections.Rf, new TestRomParameters { Bytes = written }).Success);
            Assert.Equal(written, _reader.ReadROMParameters<TestRomParameters>(ROMSections.Rf).Data!.Bytes);
            Assert.True(_reader.ResetROMParametersToDefault(ROMSections.Rf).Success);
            Assert.Equal(defaults, _reader.ReadROMParameters<TestRomParameters>(ROMSections.Rf).Data!.Bytes);
        }

        [Theory]
        [InlineData(true, true)]
        [InlineData(false, false)]
        public void TakesAnInventory(bool includeAntenna, bool includeRssi)
        {
            // The stub adds antenna and RSSI to a record only when asked. EpcA's record is 1 + 12
            // + 2 = 15 bytes with both and 13 without, so the parser must use the word count to
            // find EpcB.
            List<InventoryTagData> tags = _reader.GetInventory(includeAntenna, includeRssi).Data!.Tags;
            Assert.Equal([EpcA, EpcB], tags.Select(tag => tag.Epc));
            Assert.Equal(includeAntenna ? [1, 2] : new byte[] { 0, 0 }, tags.Select(tag => tag.AntennaNumber));
            Assert.Equal(includeRssi ? [200, 150] : new byte[] { 0, 0 }, tags.Select(tag => tag.Rssi));
        }

        [Fact]
        public void ReadsCountsAndResetsTheBuffer()
        {
            // Each inventory also adds a full record per tag, antenna and RSSI included, to the
            // stub's buffer, so two inventories leave A, B, A, B.
            _reader.GetInventory(false, false);
            _reader.GetInventory(false, false);
            Assert.Equal(4, _reader.ReadBufferDataCount().Data);

            // Antennas 1, 2, 1 come back even though the inventories asked for neither field,
            // because the buffered records always carry them.
            InventoryData kept = _reader.ReadBufferData(3, false).Data!;
            Assert.Equal([EpcA, EpcB, EpcA], kept.Tags.Select(tag => tag.Epc));
            Assert.Equal([1, 2, 1], kept.Tags.Select(tag => tag.AntennaNumber));
            Assert.Equal(4, _reader.ReadBufferDataCount().Data);

            Assert.Equal(3, _reader.ReadBufferData(3, true).Data!.Tags.Count);
            Assert.Equal(1, _reader.ReadBufferDataCount().Data);
            Assert.True(_reader.ResetBuffer().Success);
            Assert.Equal(0, _reader.ReadBufferDataCount().Data);
        }

        [Fact]
        public void ProgramsATagEpc()
        {
            byte[] newEpc = Convert.FromHexString("1234567890AB0001");
            // The new EPC is 8 bytes, or 4 words. The stub replaces EpcB's EPC in place, so the
            // order stays A and then the new one.
            Assert.True(_reader.ProgramTagEpc(EpcB, NoPassword, newEpc).Success);
            Assert.Equal([EpcA, newEpc], _reader.GetInventory(false, false).Data!.Tags.Select(tag => tag.Epc));
        }

        [Fact]
        public void WrittenTagDataReadsBack()
        {
            Assert.True(_reader.WriteTagData(EpcA, NoPassword, TagMemoryBank.User, 2, [[0x12, 0x34], [0xAB, 0xCD]]).Success);
            // The stub's User bank starts as 32 zero bytes, so word 1 reads 00 00 and words 2 and
            // 3 read the two written words.
            List<byte[]> blocks = _reader.ReadTagData(EpcA, NoPassword, TagMemoryBank.User, 1, 3).Data!.BlockData;
            Assert.Equal([[0x00, 0x00], [0x12, 0x34], [0xAB, 0xCD]], blocks);
        }

        [Fact]
        public void KilledTagNoLongerAnswers()
        {
            byte[] killPassword = [0x00, 0x00, 0xBE, 0xEF];
            // The stub keeps the kill password in words 0 and 1 of Reserved, so the two words
            // written here become the password that KillTag gives.
            Assert.True(_reader.WriteTagData(EpcA, NoPassword, TagMemoryBank.Reserved, 0, [[0x00, 0x00], [0xBE, 0xEF]]).Success);
            Assert.True(_reader.KillTag(EpcA, killPassword).Success);
            Assert.Equal(0x03, _reader.ReadTagData(EpcA, NoPassword, TagMemoryBank.Tid, 0, 2).MessageCode);
            Assert.Equal([EpcB], _reader.GetInventory(false, false).Data!.Tags.Select(tag => tag.Epc));
        }

        [Fact]
        public void RefusesIllegalArguments()
        {
            // Each fails with ILLEGAL_ARGUMENT: a three-byte password, a word count of zero, a
            // three-byte block, an empty EPC, ROM bytes shorter than the expected 8, and an empty
            // image.
            ManagerResultBase[] results =
            [
                _reader.ProgramTagEpc(EpcA, [0x00, 0x00, 0x00], EpcB),
                _reader.ReadTagData(EpcA, NoPassword, TagMemoryBank.User, 0, 0),
                _reader.WriteTagData(EpcA, NoPassword, TagMemoryBank.User, 0, [[0x01, 0x02, 0x03]]),
                _reader.KillTag([], NoPassword),
                _reader.WriteROMParameters(ROMSections.General, new TestRomParameters { Bytes = [] }),
                _reader.FirmwareUpdateStandard([], _ => { })
            ];
            Assert.All(results, result => Assert.Equal((false, MessageCodes.ILLEGAL_ARGUMENT), (result.Success, result.MessageCode)));
        }

        [Fact]
        public void DeviceStatusOfAWrongAccessPasswordBecomesTheMessageCode()
        {
            byte[] accessPassword = [0x11, 0x22, 0x33, 0x44];
            // Words 2 and 3 of Reserved hold the stub's access password. Once it is set, a tag
            // command without it gets status 0x04.
            Assert.True(_reader.WriteTagData(EpcA, NoPassword, TagMemoryBank.Reserved, 2, [[0x11, 0x22], [0x33, 0x44]]).Success);

            ManagerResult<TagData> refused = _reader.ReadTagData(EpcA, NoPassword, TagMemoryBank.Epc, 0, 1);
            Assert.False(refused.Success);
            Assert.Equal(0x04, refused.MessageCode);
            Assert.True(_reader.ReadTagData(EpcA, accessPassword, TagMemoryBank.Epc, 0, 1).Success);
        }

        [Fact]
        public void FailsWhileNotConnected()
        {
            _reader.Disconnect();
            ManagerResult<string> result = _reader.GetProductCode();
            Assert.False(result.Success);
            Assert.Equal(MessageCodes.NOT_CONNECTED, result.MessageCode);
        }

        [Fact]
        public void DeviceStatusFailsInventoryBufferReadAndTheFirmwareEnd()
        {
            // Each error status comes with bytes that would read as a tag
            using var peer = new FakeReader(
                [0x05, 0x00, 0x18, 0x02, 0x01, 0xAA, 0xBB],
                [0x07, 0x00, 0x06, 0x02, 0x01, 0xAA, 0xBB, 0x01, 0xC8],
                [0x02, 0x00, 0x33, 0x00],
                [0x02, 0x00, 0x33, 0x08]);
            // FakeReader answers in order: inventory, buffer read, the image's single data chunk
            // (status 0x00), and then the end frame with 0x08. The first two carry status 0x02
            // ahead of tag bytes (a 1-word EPC AA BB, then antenna 1 and RSSI 0xC8), and the
            // status must decide the result.
            var reader = new DefaultUhfReaderManager(new SenderConfigTcp { IpAddress = "127.0.0.1", Port = peer.Port });
            Assert.True(reader.Connect());
            ManagerResultBase[] results = [reader.GetInventory(false, false), reader.ReadBufferData(10, false), reader.FirmwareUpdateStandard([0x01], _ => { })];
            reader.Disconnect();
            Assert.Equal([(false, 0x02), (false, 0x02), (false, 0x08)], results.Select(result => (result.Success, result.MessageCode)));
        }

        [Theory]
        [InlineData(new byte[] { 0x01, 0x00, 0xE9 }, MessageCodes.GENERAL_RESPONSE_INVALID)]
        [InlineData(new byte[] { 0x03, 0x00, 0xE9, 0x00, 0x41 }, MessageCodes.GENERAL_RESPONSE_EMPTY)]
        [InlineData(new byte[] { 0x02, 0x00, 0x55, 0x00 }, MessageCodes.RESPONSE_TIMEOUT)]
        public void AnswerWithAWrongHeaderOrPayloadFails(byte[] answer, int messageCode)
        {
            // The three answers to GetProductCode are a frame holding only a command code, a done
            // status with one payload byte, and code 0x55, which never matches the 0xE9 that was
            // asked.
            using var peer = new FakeReader(answer);
            var reader = new DefaultUhfReaderManager(new SenderConfigTcp { IpAddress = "127.0.0.1", Port = peer.Port });
            Assert.True(reader.Connect());
            ManagerResult<string> result = reader.GetProductCode();
            reader.Disconnect();
            Assert.False(result.Success);
            Assert.Equal(messageCode, result.MessageCode);
        }
    }
}
