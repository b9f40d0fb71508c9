/*
 * Drives DefaultUhfReaderManager against a ReaderStub, reached either by TCP or through a
 * pseudo-terminal linked to the stub's TCP port, and against a FakeReader for frames the stub
 * never sends. The firmware tests compare the stub's FirmwareImage and the progress callback with
 * what was passed in. The event tests run one command twice, first with SpontaneousListenerEnabled
 * off and then on, and expect only the second run to raise an event.
 */
using System.Diagnostics;
using System.Net;
using VelmeTo.Library.DeviceProtocols.Vendors.ZensaTia.ZensaTiaUhfReader;
using VelmeTo.Library.Senders;
using VelmeTo.Library.VendorProtocols;
using ZensaTiaReaderStub;

namespace ZensaTiaUhfReader.Tests
{
    // Firmware updates over HTTP and over a serial port, and what the reader sends unasked
    public class FirmwareAndEventTests
    {
        /// <summary>
        /// Byte i is i * 7 cut to its low eight bits, so byte 40 (280) holds 24.
        /// </summary>
        private static readonly byte[] Image = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();

        /// <summary>
        /// Post drops every callback, so work queued back to this context never runs, and a call
        /// that waits for such work hangs.
        /// </summary>
        private sealed class BlockedContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object? state)
            {
            }
        }

        [Fact]
        public void FirmwareUpdateOverTcpPostsTheImage()
        {
            // Port 80 of an address of its own, so that it never meets another listener
            using var stub = new ReaderStub(IPAddress.Parse("127.0.0.2"), 0);
            stub.Start();
            // No Connect comes first, because the test expects the TCP configuration to upload
            // without an open connection.
            var reader = new DefaultUhfReaderManager(new SenderConfigTcp { IpAddress = "127.0.0.2", Port = stub.Port });
            var progress = new List<int>();

            Assert.True(reader.FirmwareUpdate(Image, progress.Add).Success);
            Assert.Equal(Image, stub.FirmwareImage);
            Assert.Equal(100, progress.Last());

            // Called from a thread whose context runs nothing while that thread waits, as a UI thread does
            ManagerResultBase? fromUiThread = null;
            var uiThread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new BlockedContext());
                fromUiThread = reader.FirmwareUpdate(Image, _ => { });
            }) { IsBackground = true };
            uiThread.Start();
            // If the call waits for work posted to BlockedContext, it never returns, and Join
            // gives false after ten seconds.
            Assert.True(uiThread.Join(10000));
            Assert.True(fromUiThread!.Success);

            // -204 lies outside both MessageCodes (-1 to -6) and the status byte range (0-255).
            ManagerResultBase empty = reader.FirmwareUpdate([], progress.Add);
            Assert.False(empty.Success);
            Assert.Equal(-204, empty.MessageCode);
            // The stub answers an empty body with 400 and leaves FirmwareImage alone, so the first
            // image must still be there.
            Assert.Equal(Image, stub.FirmwareImage);
        }

        [Fact]
        public void FirmwareUpdateOverSerialSendsTheImageInChunks()
        {
            using var stub = new ReaderStub(IPAddress.Loopback, 0);
            stub.Start();
            // A fresh name under the temp folder keeps runs that go side by side off each other's
            // link.
            string tty = Path.Combine(Path.GetTempPath(), "zensatia-" + Guid.NewGuid().ToString("N"));
            using Process socat = Process.Start("socat", $"pty,link={tty},raw,echo=0 tcp:127.0.0.1:{stub.Port}");
            try
            {
                // The link appears only once the linking process is up; if it is still missing
                // after five seconds, Connect fails.
                SpinWait.SpinUntil(() => File.Exists(tty), 5000);
                var reader = new DefaultUhfReaderManager(new SenderConfigSerial { PortName = tty, BaudRate = 115200 });
                Assert.True(reader.Connect());
                var progress = new List<int>();

                Assert.True(reader.FirmwareUpdate(Image, progress.Add).Success);
                reader.Disconnect();
                Assert.Equal(Image, stub.FirmwareImage);
                Assert.Equal(12, progress.Count);
                Assert.Equal(100, progress.Last());
            }
            finally
            {
                // Disposing the Process object does not end the process, so Kill runs here, even
                // when an assertion throws.
                socat.Kill();
            }
        }

        /// <summary>
        /// On activation the stub sends its done answer and then one frame per tag with code 0x01:
        /// [EPC words][EPC][antenna][RSSI].
        /// </summary>
        [Fact]
        public void TagReportsRaiseTagReceivedOnlyWhileListening()
        {
            using var stub = new ReaderStub(IPAddress.Loopback, 0);
            stub.Tags.Add(new StubTag([0x30, 0x00, 0xAB, 0xCD], 3, 180));
            stub.Start();
            var reader = new DefaultUhfReaderManager(new SenderConfigTcp { IpAddress = "127.0.0.1", Port = stub.Port });
            var received = new List<InventoryTagData>();
            reader.TagReceived += (_, e) => received.Add(e.TagData);
            reader.SpontaneousMessage += (_, _) => Assert.Fail("A tag report is no spontaneous message.");
            Assert.True(reader.Connect());

            // The answer to the next command comes after the reports, so they are handled once it returns
            reader.SetDeviceActivationState(true);
            reader.ReadBufferDataCount();
            // The reports of the first activation arrived while nothing listened, and they were
            // dropped rather than kept.
            Assert.Empty(received);

            reader.SpontaneousListenerEnabled = true;
            reader.SetDeviceActivationState(true);
            reader.ReadBufferDataCount();
            reader.Disconnect();
            InventoryTagData tag = Assert.Single(received);
            Assert.Equal([0x30, 0x00, 0xAB, 0xCD], tag.Epc);
            Assert.Equal((3, 180), (tag.AntennaNumber, tag.Rssi));
        }

        [Fact]
        public void OtherUnaskedFramesRaiseSpontaneousMessageOnlyWhileListening()
        {
            byte[] unasked = [0x02, 0x00, 0x55, 0x07];
            // The one answer serves every request: an unasked frame (length 2, code 0x55, one
            // byte), then the product code answer (length 7: code, status, five characters).
            using var peer = new FakeReader([.. unasked, 0x07, 0x00, 0xE9, 0x00, .. "ZT-10"u8]);
            var reader = new DefaultUhfReaderManager(new SenderConfigTcp { IpAddress = "127.0.0.1", Port = peer.Port });
            var messages = new List<byte[]>();
            reader.SpontaneousMessage += (_, e) => messages.Add(e.RawData!);
            Assert.True(reader.Connect());

            Assert.Equal("ZT-10", reader.GetProductCode().Data);
            // With the listener off, the unasked frame is skipped, and the answer after it still
            // matches the request.
            Assert.Empty(messages);

            reader.SpontaneousListenerEnabled = true;
            Assert.Equal("ZT-10", reader.GetProductCode().Data);
            reader.Disconnect();
            // RawData holds the whole frame with its length bytes, so it equals the four bytes of
            // unasked.
            Assert.Equal(unasked, Assert.Single(messages));
        }
    }
}
