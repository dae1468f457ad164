/*
 * Exercises CoderBase's PagedRead and PagedWrite through a minimal subclass, recording each call
 * they make to the board operation passed in. The callbacks note address, count and offset for
 * each page and fill or accept the bytes, so the asserts can check how a transfer is split, in
 * what order, and where it stops.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixveren.Common;
using Ixveren.Common.USB;
using Ixveren.SmartTuner.Coder;
using Xunit;

namespace Ixveren.Tests
{
    /// <summary>
    /// CoderBase's split of long reads and writes into the pages a board takes.
    /// </summary>
    public class PagedTransferTests
    {
        /// <summary>
        /// Opens up only the protected paging helpers; every hardware member throws
        /// NotSupportedException, so a test that reached one would fail.
        /// </summary>
        private class PagingCoder : CoderBase
        {
            public PagingCoder() : base(new Device(@"USB\VID_0000&PID_0000\TEST")) { }

            public Task<RegArray> Read(int? start, int length, int? page, bool align, Func<int?, int, byte[], int, Task> op)
                => PagedRead(start, length, page, align, 1, op);

            public Task<bool> Write(int? start, RegArray data, int? page, bool align, Func<int?, byte[], Task<bool>> op)
                => PagedWrite(start, data, page, align, 1, op);

            public override string CoderType => "Paging";
            public override Task<IEnumerable<ISlot>> DetectOptics() => throw new NotSupportedException();
            public override bool GetPower(ISlot slot) => throw new NotSupportedException();
            public override Task SetPower(ISlot slot, bool power) => throw new NotSupportedException();
            protected override Task SetPowerAllOff() => throw new NotSupportedException();
            public override Task SetTxEnabled(ISlot slot, bool disabled) => throw new NotSupportedException();
            public override Task<RegArray> Read(CommTarget t, ISlot s, I2CAddr d, int? a, int c, int b, bool f = false) => throw new NotSupportedException();
            public override Task<bool> Write(CommTarget t, ISlot s, I2CAddr d, int? a, RegArray r, bool n = false, bool f = false) => throw new NotSupportedException();
            public override Task SetStatus(CoderStatus status) => throw new NotSupportedException();
            protected override Task Connect() => throw new NotSupportedException();
            protected override Task Disconnect() => throw new NotSupportedException();
            protected override Task Configure() => throw new NotSupportedException();
        }

        private readonly PagingCoder coder = new PagingCoder();

        [Fact]
        public async Task AlignedReadNeverCrossesAPageAndFillsTheBufferInOrder()
        {
            var calls = new List<string>();
            // Start 0x7E, 6 bytes, page 8, aligned: the first call stops at the boundary 0x80
            // after 2 bytes, and the second reads the other 4 into the buffer from offset 2.
            var result = await coder.Read(0x7E, 6, 8, true, (addr, count, buffer, offset) =>
            {
                calls.Add($"{addr:X2}+{count}@{offset}");
                for (int i = 0; i < count; i++)
                    buffer[offset + i] = (byte)(addr + i);
                return Task.FromResult(0);
            });
            Assert.Equal(new[] { "7E+2@0", "80+4@2" }, calls);
            Assert.Equal(new byte[] { 0x7E, 0x7F, 0x80, 0x81, 0x82, 0x83 }, result.ToByteArray());
        }

        [Fact]
        public async Task EmptyReadWithoutAddressStillCallsTheBoardOnce()
        {
            var calls = new List<string>();
            // Null address and zero length still call the board operation exactly once.
            await coder.Read(null, 0, null, false, (addr, count, buffer, offset) =>
            {
                calls.Add($"{addr?.ToString() ?? "null"}+{count}");
                return Task.FromResult(0);
            });
            Assert.Equal(new[] { "null+0" }, calls);
        }

        [Fact]
        public async Task WriteStopsAtTheFirstFailedPage()
        {
            var pages = new List<string>();
            // 5 bytes from 0x10 in 2-byte pages would go to 10, 12 and 14; the callback accepts
            // the first page and fails the second, since pages.Count 2 is not below 2.
            bool ok = await coder.Write(0x10, new RegArray(1, new byte[] { 1, 2, 3, 4, 5 }), 2, false, (addr, chunk) =>
            {
                pages.Add($"{addr:X2}:{chunk.ByteArrayToHex()}");
                return Task.FromResult(pages.Count < 2);
            });
            // The third page is never sent and the write reports false.
            Assert.False(ok);
            Assert.Equal(new[] { "10:0102", "12:0304" }, pages);
        }
    }
}
