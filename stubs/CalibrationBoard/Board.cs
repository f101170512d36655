// Stand-in for the calibration board (a device, not rebuilt). No HID device can be created on
// these machines, so this program plays the board on a pseudo-terminal in raw mode, reached
// through <root>/sys/class/hidraw/hidraw0 and <root>/dev/hidraw0, and answers each 8-byte request
// as the board's protocol says, keeping its memory and identifier in fields.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace CalibrationBoard
{
    public class Board
    {
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int open(string path, int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int tcgetattr(int fd, byte[] termios);

        [DllImport("libc")]
        private static extern void cfmakeraw(byte[] termios);

        [DllImport("libc", SetLastError = true)]
        private static extern int tcsetattr(int fd, int optionalActions, byte[] termios);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        private int _master;
        // Kept open so that reads on the master side don't fail while the library has the node closed.
        private int _slave;
        private byte[] _memory = new byte[256 * 5];
        private byte[] _id = new byte[9];

        public string NodePath { get; }

        public Board(string root)
        {
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            {
                throw new IOException("no pseudo-terminal: errno " + Marshal.GetLastPInvokeError());
            }
            string slavePath = Marshal.PtrToStringAnsi(ptsname(_master));
            _slave = open(slavePath, O_RDWR | O_NOCTTY);
            // Larger than struct termios on any Linux architecture.
            byte[] termios = new byte[256];
            if (_slave < 0 || tcgetattr(_slave, termios) != 0)
            {
                throw new IOException("cannot open " + slavePath + ": errno " + Marshal.GetLastPInvokeError());
            }
            cfmakeraw(termios);
            tcsetattr(_slave, 0, termios);

            string device = Path.Combine(root, "sys", "class", "hidraw", "hidraw0", "device");
            Directory.CreateDirectory(device);
            File.WriteAllText(Path.Combine(device, "uevent"), "HID_ID=0003:000013FF:00000008\n");
            Directory.CreateDirectory(Path.Combine(root, "dev"));
            NodePath = Path.Combine(root, "dev", "hidraw0");
            File.CreateSymbolicLink(NodePath, slavePath);

            Thread thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        private void Serve()
        {
            byte[] request = new byte[8];
            byte[] part = new byte[8];
            int count = 0;
            while (true)
            {
                long got = (long)read(_master, part, (IntPtr)(8 - count));
                if (got <= 0)
                {
                    return;
                }
                Array.Copy(part, 0, request, count, got);
                count += (int)got;
                if (count == 8)
                {
                    byte[] answer = Answer(request);
                    write(_master, answer, (IntPtr)answer.Length);
                    count = 0;
                }
            }
        }

        private byte[] Answer(byte[] request)
        {
            byte[] answer = (byte[])request.Clone();
            int address = request[2] * 5;
            if (request[1] == 0xFD)
            {
                Array.Copy(request, 3, _memory, address, 5);
                answer[1] = 0xDF;
            }
            else if (request[1] == 0xDF)
            {
                Array.Copy(_memory, address, answer, 3, 5);
                answer[1] = 0xFD;
            }
            else if (request[1] == 0xFA && request[2] == 0xBB)
            {
                answer = new byte[12];
                answer[0] = 0x10;
                Array.Copy(_id, 0, answer, 3, 9);
                answer[1] = 0xAF;
                answer[2] = 0xFF;
            }
            else if (request[1] == 0xFA && request[2] == 0xAA)
            {
                Array.Copy(request, 3, _id, 0, 5);
                answer[1] = 0xAF;
                answer[2] = 0xFF;
            }
            else if (request[1] == 0xFB && request[2] == 0xAA)
            {
                Array.Copy(request, 3, _id, 5, 4);
                answer[1] = 0xBF;
                answer[2] = 0xFF;
            }
            return answer;
        }

        public static void Main(string[] args)
        {
            Board board = new Board(args[0]);
            Console.WriteLine(board.NodePath);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
