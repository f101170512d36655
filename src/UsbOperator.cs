/*
 * Drives a USB device through 8-byte command/reply frames to read and write a data block and a
 * 9-byte board id. Access is serialized across processes with a named mutex. Each public operation
 * takes the mutex and opens the device through IsOpen. It then exchanges frames with _curAccessUSB
 * (write, wait _sleepTime milliseconds, read, check the reply), closes the device and releases the
 * mutex. Data travels in 5-byte chunks at frame offsets 3 to 7, with offset 2 holding the chunk
 * index, and any exception inside an operation becomes a false return.
 */
using System.Collections.Generic;
using System;
using System.Threading;

namespace LibUsbComm
{
    public class UsbOperator
    {
        /// <summary>
        /// Device accessor shared by all operations; each operation opens it through IsOpen and
        /// closes it before a normal return.
        /// </summary>
        private Calibration.AccessUSB _curAccessUSB;

        /// <summary>
        /// Private so that instances come only from Current; the mutex must exist before any public
        /// method calls Lock.
        /// </summary>
        private UsbOperator()
        {
            CreateMutex();
            _curAccessUSB = new Calibration.AccessUSB();
        }


        /// <summary>
        /// Only the incoming array's length is used: the array is replaced by a new zeroed one of
        /// that length, which the caller sees through ref. Returns false when the device does not
        /// open or a chunk gets no valid reply, and the array may then be partly filled.
        /// </summary>
        public bool ReadData(ref byte[] tArrbyte)
        {
            Lock();
            try
            {
                if (!IsOpen())
                {
                    throw new Exception("");
                }
                int length = tArrbyte.Length;
                tArrbyte = new byte[length];
                byte[] TempBytes = new byte[8];
                TempBytes[0] = 0x10;
                // Chunks are rounded up: a length of 12 gives 2 full chunks plus 1, so times is 3.
                int times = (length / 5);
                if (length % 5 != 0)
                    times++;
                for (int i = 0; i < times; i++)
                {
                    // Read request with command byte 0xDF and the chunk index at offset 2; the
                    // byte cast wraps the index after 255.
                    byte[] buffer = new byte[] { 0x10, 0xDF, (byte)i, 0, 0, 0, 0, 0 };
                    int iReadTime = 0;
                    bool bRead = false;
                    // The counter is tested after the increment, so each chunk gets up to 6
                    // write/read attempts (counter 0 through 5).
                    do
                    {
                        _curAccessUSB.WriteFile(buffer);
                        Thread.Sleep(_sleepTime);
                        _curAccessUSB.ReadFile(ref TempBytes);
                        // A valid reply has 0xFD at offset 1 and echoes the requested chunk index
                        // at offset 2; any other reply is retried.
                        if (TempBytes[1] == 0xFD && TempBytes[2] == (byte)i)
                        {
                            if (i == times - 1)
                            {
                                // Only the remainder is copied for the last chunk: length 12 and i
                                // = 2 give 12 - 10 = 2 bytes, from offsets 3 and 4.
                                int iendlength = length - i * 5;
                                for (int m = 0; m < iendlength; m++)
                                {
                                    tArrbyte[i * 5 + m] = TempBytes[0x03 + m];
                                }
                            }
                            else
                            {
                                for (int m = 0; m < 5; m++)
                                {
                                    tArrbyte[i * 5 + m] = TempBytes[0x03 + m];
                                }
                            }
                            bRead = true;
                            // Leaves only the retry loop; the outer loop goes on to the next
                            // chunk.
                            break;
                        }
                        iReadTime++;
                    } while (iReadTime <= 5);
                    if (!bRead)
                    {
                        // The device is closed here because the catch block only releases the
                        // mutex.
                        _curAccessUSB.CloseDevice();
                        throw new Exception("");
                    }
                }
                _curAccessUSB.CloseDevice();
                UnLock();
                return true;
            }
            catch (Exception)
            {
                UnLock();
                return false;
            }
        }

        /// <summary>
        /// Builds every frame first, then sends them one at a time, and each must be acknowledged
        /// before the next is sent. Returns false at the first chunk still unacknowledged after 6
        /// attempts. An empty array yields no frames and returns true after the device is opened
        /// and closed.
        /// </summary>
        public bool WriteData(byte[] tArrbyte)
        {
            Lock();
            try
            {
                if (!IsOpen())
                {
                    throw new Exception("");
                }
                List<byte[]> tlist = new List<byte[]>();
                int times = tArrbyte.Length / 5;
                if (tArrbyte.Length % 5 != 0)
                    times++;
                for (int i = 0; i < times; i++)
                {
                    byte[] buffer = new byte[] { 0x10, 0xFD, 0, 0, 0, 0, 0, 0 };
                    if (i == times - 1)
                    {
                        // (times-1)*5 equals i*5 here, so 7 bytes leave 2 for the last frame, with
                        // zeros at offsets 5 to 7.
                        int iendlength = tArrbyte.Length -(times-1)* 5;
                        buffer[0x02] = (byte)i;
                        for (int j = 0; j < iendlength; j++)
                        {
                            buffer[j + 3] = tArrbyte[i * 5 + j];
                        }
                    }
                    else
                    {
                        buffer[0x02] = (byte)i;
                    for (int j = 0; j < 5; j++)
                    {
                        buffer[j + 3] = tArrbyte[i * 5 + j];
                    }
                    }
                    tlist.Add(buffer);
                }

                byte[] TempBytes = new byte[8];
                TempBytes[0] = 0x10;

                for (int i = 0; i < tlist.Count; i++)
                {
                    int j = 0;
                    bool bWritten = false;
                    do
                    {
                        _curAccessUSB.WriteFile(tlist[i]);
                        Thread.Sleep(_sleepTime);
                        _curAccessUSB.ReadFile(ref TempBytes);
                        // Compared from offset 1: the sent 0xFD must come back as 0xDF, then the
                        // index and all five data bytes must match, so the acknowledgement also
                        // echoes the written data.
                        if (BytesMatch(tlist[i], TempBytes, 1))
                        {
                            bWritten = true;
                            break;
                        }
                        j++;
                    } while (j <= 5);
                    if (!bWritten)
                    {
                        _curAccessUSB.CloseDevice();
                        throw new Exception("");
                    }
                }
                _curAccessUSB.CloseDevice();
                UnLock();
                return true;
            }
            catch (Exception)
            {
                UnLock();
                return false;
            }
        }


        /// <summary>
        /// Sends one request, then reads up to 6 times and resends after each reply lacking the
        /// 0xAF 0xFF header. If no such reply arrives, it returns false and tArrByte stays a new
        /// zeroed 9-byte array.
        /// </summary>
        public bool ReadBoardId(ref byte[] tArrByte)
        {
            Lock();
            try
            {
                if (!IsOpen())
                {
                    throw new Exception("");
                }
                bool bOk = false;
                int iTime = 0;
                // 12 bytes because the reply carries 9 id bytes from offset 3 on (3 + 9 = 12).
                byte[] TempBytes = new byte[12];
                tArrByte = new byte[9];
                TempBytes[0] = 0x10;

                byte[] buffer = new byte[] { 0x10, 0xFA, 0xBB, 0xFA, 0xFA, 0xFA, 0xFA, 0xFA };

                _curAccessUSB.WriteFile(buffer);
                Thread.Sleep(_sleepTime);

                do
                {
                    _curAccessUSB.ReadFile(ref TempBytes);
                    if (TempBytes[1] == 0xAF && TempBytes[2] == 0xFF)
                    {
                        for (int i = 0; i < 9; i++)
                        {
                            // The target array was just zeroed, so adding amounts to copying each
                            // byte.
                            tArrByte[i] += TempBytes[3 + i];
                        }
                        bOk = true;
                        break;
                    }
                    _curAccessUSB.WriteFile(buffer);
                    Thread.Sleep(_sleepTime);
                    iTime++;
                } while (iTime <= 5);
                _curAccessUSB.CloseDevice();
                UnLock();
                return bOk;
            }
            catch (Exception)
            {
                UnLock();
                return false;
            }
        }

        /// <summary>
        /// Bytes 0 to 4 go out in a 0xFA 0xAA frame and bytes 5 to 8 in a 0xFB 0xAA frame, and each
        /// is confirmed by a reply equal to a precomputed frame. Fewer than 5 bytes throw before
        /// anything is sent, and fewer than 9 throw once the first half is acknowledged; both give
        /// false.
        /// </summary>
        public bool WriteBoardId(byte[] tArrbyte)
        {
            Lock();
            try
            {
                if (!IsOpen())
                {
                    throw new Exception("");
                }
                int iTime = 0;
                bool bOk = false;
                bool bOk1 = false;
                byte[] TempBytes = new byte[8];
                TempBytes[0] = 0x10;

                byte[] buffer = new byte[] { 0x10, 0xFA, 0xAA, 0, 0, 0, 0, 0 };
                // Expected reply for the first half: header 0xAF 0xFF followed by the same five
                // bytes.
                byte[] buffer1 = new byte[] { 0x10, 0xAF, 0xFF, 0, 0, 0, 0, 0 };
                for (int i = 0; i < 5; i++)
                {
                    buffer[i + 3] = tArrbyte[i];
                    buffer1[i + 3] = tArrbyte[i];
                }
                _curAccessUSB.WriteFile(buffer);
                Thread.Sleep(_sleepTime);
                do
                {
                    _curAccessUSB.ReadFile(ref TempBytes);
                    if (BytesMatch(buffer1, TempBytes))
                    {
                        bOk = true;
                        break;
                    }
                    _curAccessUSB.WriteFile(buffer);
                    Thread.Sleep(_sleepTime);
                    iTime++;
                } while (iTime <= 5);
                // The second half is sent only after the first is acknowledged.
                if (bOk)
                {
                    iTime = 0;
                    byte[] buffernext = new byte[] { 0x10, 0xFB, 0xAA, 0, 0, 0, 0, 0 };
                    byte[] buffer1next = new byte[] { 0x10, 0xBF, 0xFF, 0, 0, 0, 0, 0 };
                    for (int i = 5; i < 9; i++)
                    {
                        // Indexes 5 to 8 land at offsets 3 to 6; offset 7 stays 0 in both the
                        // frame and the expected reply.
                        buffernext[i - 2] = tArrbyte[i];
                        buffer1next[i - 2] = tArrbyte[i];
                    }
                    _curAccessUSB.WriteFile(buffernext);
                    Thread.Sleep(_sleepTime);
                    do
                    {
                        _curAccessUSB.ReadFile(ref TempBytes);
                        if (BytesMatch(buffer1next, TempBytes))
                        {
                            bOk1 = true;
                            break;
                        }
                        _curAccessUSB.WriteFile(buffernext);
                        Thread.Sleep(_sleepTime);
                        iTime++;
                    } while (iTime <= 5);
                }
                _curAccessUSB.CloseDevice();
                // True requires both acknowledgements.
                if (bOk)
                {
                    if (bOk1)
                    {
                        UnLock();
                        return true;
                    }
                }
                UnLock();
                return false;
            }
            catch (Exception)
            {
                UnLock();
                return false;
            }
        }


        /// <summary>
        /// Opens the device on every call with two fixed values and reports the accessor's
        /// DeviceOpened state.
        /// </summary>
        private bool IsOpen()
        {
            _curAccessUSB.OpenDevice(0x13FF, 0x8);
            if (!_curAccessUSB.DeviceOpened)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A header at iPos is accepted when 0xFD and 0xDF face each other in either order (1 byte
        /// skipped), or when Arr1 alone has 0xAF 0xFF there (2 bytes skipped). Every later byte
        /// must then be equal. Bytes before iPos are never compared, and arrays of different length
        /// never match.
        /// </summary>
        private bool BytesMatch(byte[] Arr1, byte[] Arr2, int iPos)
        {
            if (Arr1.Length != Arr2.Length)
            {
                return false;
            }
            bool bOk = false;
            int iLength = 0;
            if (Arr1[iPos] == 0xFD && Arr2[iPos] == 0xDF)
            {
                iLength = 1;
                bOk = true;
            }
            if (!bOk)
            {
                if (Arr1[iPos] == 0xDF && Arr2[iPos] == 0xFD)
                {
                    iLength = 1;
                    bOk = true;
                }
            }
            if (!bOk)
            {
                if (Arr1[iPos] == 0xAF && Arr1[iPos + 1] == 0xFF)
                {
                    iLength = 2;
                    bOk = true;
                }
            }
            if (!bOk)
            {
                return false;
            }
            for (int i = iPos + iLength; i < Arr1.Length; i++)
            {
                if (Arr1[i] != Arr2[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Exact comparison over the whole length, used for board id replies including the 0x10
        /// first byte.
        /// </summary>
        private static bool BytesMatch(byte[] Arr1, byte[] Arr2)
        {
            if (Arr1.Length != Arr2.Length)
            {
                return false;
            }
            for (int i = 0; i < Arr1.Length; i++)
            {
                if (Arr1[i] != Arr2[i])
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Being named, the mutex is shared with any process that opens the same name.
        /// </summary>
        private Mutex _SyncNamed = null;
        private void CreateMutex()
        {
            string mutexName = "InterProcessSyncName";
            try
            {
                // Reuses a mutex that already exists under this name and otherwise creates a new,
                // initially unowned one.
                _SyncNamed = Mutex.OpenExisting(mutexName);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                _SyncNamed = new Mutex(false, mutexName);
            }
        }

        private void Lock()
        {
            // Blocks until the mutex is free; each public method releases it before returning,
            // including from its catch block.
            _SyncNamed.WaitOne();
        }

        private void UnLock()
        {
            _SyncNamed.ReleaseMutex();
        }

        private static UsbOperator _curUsbOperator;
        /// <summary>
        /// Created on first access and returned on every later access.
        /// </summary>
        public static UsbOperator Current
        {
            get
            {
                if (_curUsbOperator == null)
                {
                    _curUsbOperator = new UsbOperator();
                }
                return _curUsbOperator;
            }
        }

        /// <summary>
        /// Milliseconds waited after each write before the reply is read.
        /// </summary>
        private int _sleepTime = 50;
    }
}
