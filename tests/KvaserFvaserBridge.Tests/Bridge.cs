using canlibCLSNET;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace KvaserFvaserBridge.Tests
{
    /// <summary>
    /// The built bridge run as a child process on channel 0 of the virtual CAN bus, with a
    /// pseudo-terminal as its serial device. The test holds the pseudo-terminal's far end and
    /// channel 1 of the bus. "{pty}" in the arguments stands for the pseudo-terminal's name, which
    /// is also FTDI device 1.
    /// </summary>
    sealed class Bridge : IDisposable
    {
        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern nint read(int fd, byte[] buf, nint count);
        [DllImport("libc")] static extern nint write(int fd, byte[] buf, nint count);
        [DllImport("libc")] static extern int close(int fd);

        const int O_RDWR = 2, O_NOCTTY = 0x100;
        static int nextPort = 29100;

        readonly int master;
        readonly BlockingCollection<byte> received = new BlockingCollection<byte>();
        readonly Process process;
        public readonly int Channel1;

        public Bridge(string args, bool canFd = false)
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            grantpt(master);
            unlockpt(master);
            string pty = Marshal.PtrToStringAnsi(ptsname(master));
            new Thread(() =>
            {
                byte[] chunk = new byte[256];
                nint n;
                while ((n = read(master, chunk, chunk.Length)) > 0)
                    for (int i = 0; i < n; i++)
                        received.Add(chunk[i]);
            }) { IsBackground = true }.Start();

            nextPort += 2;
            Environment.SetEnvironmentVariable("CANLIB_VIRTUAL_PORT", nextPort.ToString());
            Channel1 = Canlib.canOpenChannel(1, Canlib.canOPEN_ACCEPT_VIRTUAL | (canFd ? Canlib.canOPEN_CAN_FD : 0));
            process = Start(args.Replace("{pty}", pty), pty);

            // The other node keeps the bus busy until the bridge's first line comes out, which
            // also shows that the serial side is open.
            byte[] none = new byte[0];
            for (int i = 0; i < 5000 && received.Count == 0 && !process.HasExited; i++)
            {
                Canlib.canWrite(Channel1, 0x7AA, none, 0, 0);
                Thread.Sleep(2);
            }
            Thread.Sleep(300);
            while (received.TryTake(out _)) { }
        }

        static Process Start(string args, string ftdiDevice)
        {
            string here = AppContext.BaseDirectory;
            string root = here;
            while (!File.Exists(Path.Combine(root, "stubs", "ptymodem.so")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(here, "KvaserFvaserBridge.dll") + " " + args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.Environment["FTDI_DEVICE_1"] = ftdiDevice;
            info.Environment["LD_PRELOAD"] = Path.Combine(root, "stubs", "ptymodem.so");
            return Process.Start(info);
        }

        /// <summary>Runs the bridge until it exits by itself and gives all it printed.</summary>
        public static string RunToExit(string args, string ftdiDevice)
        {
            nextPort += 2;
            Environment.SetEnvironmentVariable("CANLIB_VIRTUAL_PORT", nextPort.ToString());
            using (Process process = Start(args, ftdiDevice))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                if (!process.WaitForExit(20000))
                    process.Kill();
                return output;
            }
        }

        /// <summary>Stops the bridge and gives all it printed.</summary>
        public string Stop()
        {
            process.Kill();
            process.WaitForExit();
            return process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        }

        public bool Running => !process.HasExited;

        public void Send(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            write(master, bytes, bytes.Length);
        }

        /// <summary>The next line from the bridge's serial side, with its carriage return.</summary>
        public string ReadLine()
        {
            StringBuilder line = new StringBuilder();
            byte b;
            do
            {
                if (!received.TryTake(out b, 5000))
                    throw new TimeoutException("no line from the bridge; so far: " + line);
                line.Append((char)b);
            } while (b != '\r');
            return line.ToString();
        }

        /// <summary>The next frame on channel 1, as "id flags dlc data" in hex.</summary>
        public string ReadFrame()
        {
            byte[] data = new byte[64];
            Canlib.canStatus stat = Canlib.canReadWait(Channel1, out int id, data, out int dlc, out int flags, out long time, 5000);
            if (stat != Canlib.canStatus.canOK)
                throw new TimeoutException("no frame on channel 1: " + stat);
            return string.Format("{0:X} {1:X} {2} {3}", id, flags, dlc, Convert.ToHexString(data, 0, dlc));
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
            close(master);
        }
    }
}
