/*
 * Drives UsbOperator.Current against the stub Board. Before each test, HIDRAW_ROOT is pointed at a
 * fresh random temporary folder, so no test sees another's device node. UseNewBoard starts a board
 * serving that folder in the background, while UseNewFolder alone leaves the hidraw folder empty,
 * which sets up the no-board case. The tests check that data and the identifier survive a write
 * and read back, and that a failed call leaves the operator usable.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CalibrationBoard;
using LibUsbComm;
using Xunit;

// HIDRAW_ROOT is global to the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LibUsbComm.Tests
{
    public class UsbOperatorTests
    {
        private static string UseNewFolder()
        {
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // The hidraw folder exists even without a board, so listing it finds no device rather
            // than a missing folder.
            Directory.CreateDirectory(Path.Combine(root, "sys", "class", "hidraw"));
            Environment.SetEnvironmentVariable("HIDRAW_ROOT", root);
            return root;
        }

        private static void UseNewBoard()
        {
            // The board object is not kept, but its background thread holds it and keeps serving.
            new Board(UseNewFolder());
        }

        [Fact]
        public void ReadData_ReturnsWrittenBytesInNewArray()
        {
            UseNewBoard();
            byte[] written = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 };
            byte[] callerArray = new byte[12];
            byte[] read = callerArray;

            Assert.True(UsbOperator.Current.WriteData(written));
            Assert.True(UsbOperator.Current.ReadData(ref read));

            // ReadData is expected to hand back a new array through ref rather than fill the
            // caller's one.
            Assert.NotSame(callerArray, read);
            Assert.Equal(written, read);
        }

        [Fact]
        public void ReadBoardId_ReturnsBothWrittenHalves()
        {
            UseNewBoard();
            byte[] id = { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88, 0x99 };
            byte[] read = new byte[9];

            Assert.True(UsbOperator.Current.WriteBoardId(id));
            Assert.True(UsbOperator.Current.ReadBoardId(ref read));

            Assert.Equal(id, read);
        }

        [Fact]
        public void EveryCall_ReturnsFalseWithoutBoard()
        {
            UseNewFolder();
            byte[] data = new byte[9];

            Assert.False(UsbOperator.Current.WriteData(data));
            Assert.False(UsbOperator.Current.ReadData(ref data));
            Assert.False(UsbOperator.Current.WriteBoardId(data));
            Assert.False(UsbOperator.Current.ReadBoardId(ref data));
        }

        [Fact]
        public async Task WriteBoardId_ShortIdFailsAndReleasesLock()
        {
            UseNewBoard();
            byte[] read = new byte[9];

            // Eight bytes is one short of the nine-byte identifier.
            Assert.False(UsbOperator.Current.WriteBoardId(new byte[8]));

            // The mutex is reentrant on its own thread, so the next call comes from another one.
            Task<bool> next = Task.Run(() => UsbOperator.Current.ReadBoardId(ref read));
            // The ten-second delay bounds the wait, so a lock left held fails this assertion
            // instead of hanging the run.
            Assert.Same(next, await Task.WhenAny(next, Task.Delay(TimeSpan.FromSeconds(10))));
            Assert.True(await next);
        }
    }
}
