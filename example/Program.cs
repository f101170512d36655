/*
 * Runs one board command per process, chosen by the first argument, against UsbOperator.Current.
 * The write commands send bytes parsed from the remaining arguments, read-data reads the count
 * given as the second argument and read-id reads nine bytes. Print shows the outcome and turns it
 * into the exit code: 0 on success, 1 on failure and 2 for an unknown or missing command.
 */
using System;
using System.Linq;
using LibUsbComm;

namespace Example
{
    /// <summary>
    /// The caller's part: one command a run, through UsbOperator.Current. Prints True or False and,
    /// after a successful read, the bytes read in hex.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // No argument gives the empty string, which falls to the usage message and exit code
            // 2.
            string command = args.Length > 0 ? args[0] : "";
            byte[] bytes;
            bool result;
            switch (command)
            {
                case "write-data":
                    result = UsbOperator.Current.WriteData(ParseHex(args));
                    break;
                case "read-data":
                    // A missing or non-numeric count throws here, before any device call. Because
                    // the array goes by ref, ReadData may replace it, and the bytes printed are
                    // whatever array it leaves in bytes.
                    bytes = new byte[int.Parse(args[1])];
                    result = UsbOperator.Current.ReadData(ref bytes);
                    return Print(result, bytes);
                case "write-id":
                    result = UsbOperator.Current.WriteBoardId(ParseHex(args));
                    break;
                case "read-id":
                    bytes = new byte[9];
                    result = UsbOperator.Current.ReadBoardId(ref bytes);
                    return Print(result, bytes);
                default:
                    Console.Error.WriteLine("usage: write-data HEX... | read-data N | write-id HEX x9 | read-id");
                    return 2;
            }
            // Write commands reach this line and print only the result, since no bytes are passed.
            return Print(result, null);
        }

        private static byte[] ParseHex(string[] args)
        {
            // Skips the command name, and each further argument is one byte in base 16, so
            // "write-id 1 a FF" gives 0x01, 0x0A, 0xFF. An argument above FF, or one that is not
            // hex, throws.
            return args.Skip(1).Select(hex => Convert.ToByte(hex, 16)).ToArray();
        }

        private static int Print(bool result, byte[] bytes)
        {
            Console.WriteLine(result);
            if (result && bytes != null)
            {
                // BitConverter gives "01-0A-FF", and the dashes become spaces.
                Console.WriteLine(BitConverter.ToString(bytes).Replace("-", " "));
            }
            return result ? 0 : 1;
        }
    }
}
