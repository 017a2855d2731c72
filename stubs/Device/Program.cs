// Stand-in for the device that SH200BL loads firmware into; the real device is not part of this
// repository. It answers the loader's frames as JALRAREN, USART and Commands send and expect.
namespace Device
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Ports;
    using System.Threading;

    class Program
    {
        static string address = "";
        static string mode = "";
        static byte[] flash;
        static int flashPos = 0;

        /// <summary>
        /// args: port number, serial number, mode (BOOT, NORM or any other word), and the flash size
        /// in bytes (32768 when left out). Runs until its input ends.
        /// </summary>
        static void Main(string[] args)
        {
            address = args[1].Substring(0, 8).ToUpperInvariant();
            mode = args[2];
            flash = new byte[args.Length > 3 ? int.Parse(args[3]) : 32768];

            // A virtual null-modem cable: the loader opens COM<n>, this program the other end.
            string ownEnd = "COM" + args[0] + ".device";
            Process socat = Process.Start("socat", "pty,raw,echo=0,link=COM" + args[0] + " pty,raw,echo=0,link=" + ownEnd);
            while (!File.Exists(ownEnd)) Thread.Sleep(50);

            SerialPort port = new SerialPort(Path.GetFullPath(ownEnd), 38400, Parity.None, 8, StopBits.One);
            port.NewLine = ((char)3).ToString();
            port.Open();

            new Thread(() => device_serve(port)) { IsBackground = true }.Start();
            Console.WriteLine("DEVICE:<READY ON COM" + args[0] + ">");

            // socat removes its links when it is asked to end.
            Console.In.ReadToEnd();
            Process.Start("kill", socat.Id.ToString()).WaitForExit();
        }

        static void device_serve(SerialPort port)
        {
            while (true)
            {
                string frame = port.ReadLine();
                byte[] data = Convert.FromHexString(frame.TrimStart((char)2));

                // Frames for another address, or with a wrong checksum, get no answer.
                if (device_sum(data) != 0 || Convert.ToHexString(data, 0, 4) != address) continue;

                byte[] answer = device_handle(data.AsSpan(5).ToArray());
                if (answer != null) device_send(port, answer);
            }
        }

        static byte[] device_handle(byte[] message)
        {
            switch (message[1])
            {
                case 1:
                    return [2, 1, .. System.Text.Encoding.ASCII.GetBytes(mode)];

                case 2:
                    // In normal mode this restarts the device into service mode without an answer.
                    if (mode == "NORM") { mode = "BOOT"; return null; }
                    flashPos = 0;
                    return [2, 2, 0x45, 0x43];

                case 3:
                    if (flashPos + 16 > flash.Length) return [2, 3];
                    Array.Copy(message, 2, flash, flashPos, 16);
                    flashPos += 16;
                    return message;

                case 4:
                    mode = "NORM";
                    Console.WriteLine("FLASH:<" + Convert.ToHexString(flash, 0, flashPos) + ">");
                    return null;
            }
            return null;
        }

        /// <summary>
        /// The sum of all bytes mod 256; a whole frame, its checksum included, sums to 0.
        /// </summary>
        static int device_sum(byte[] data)
        {
            int sum = 0;
            foreach (byte b in data) sum += b;
            return sum % 256;
        }

        static void device_send(SerialPort port, byte[] message)
        {
            byte[] data = [.. Convert.FromHexString(address), 0, .. message];
            data[4] = (byte)(256 - device_sum(data));

            port.Write([2], 0, 1);
            port.Write(Convert.ToHexString(data));
            port.Write([3], 0, 1);
        }
    }
}
