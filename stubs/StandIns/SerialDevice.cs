// Stand-in for the USB serial device that valvaVel finds (a device): socat makes a
// pseudo-terminal, linked as a free /dev/ttyACM<n> port, that answers each line with the line
// itself, sent in two pieces 50 ms apart (the text, then its line end). The registry entry that
// Windows would write for USB VID 2047 / PID 00a1 is written through Mono's registry
// (MONO_REGISTRY_PATH chooses its folder) and removed on Dispose.
// The process that opens the port needs libptyshim.so in LD_PRELOAD (see ptyshim.c).
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace StandIns
{
    public class SerialDevice : IDisposable
    {
        const string UsbKey = @"SYSTEM\CurrentControlSet\Enum\USB\VID_2047&PID_00a1";
        readonly Process socat;

        public string PortName { get; private set; }

        public SerialDevice()
        {
            int n = 0;
            while (File.Exists("/dev/ttyACM" + n))
                n++;
            PortName = "/dev/ttyACM" + n;
            socat = Process.Start(new ProcessStartInfo("socat", "PTY,link=" + PortName + ",rawer \"SYSTEM:set -f; IFS=; while read -r l; do printf %s $l; sleep 0.05; echo; done\"") { UseShellExecute = false });
            for (int i = 0; i < 100 && !File.Exists(PortName); i++)
                Thread.Sleep(50);
            if (!File.Exists(PortName))
                throw new IOException("socat made no " + PortName);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UsbKey + @"\StandIn0"))
                key.SetValue("FriendlyName", "Stand-in USB Serial Device (" + PortName + ")");
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(UsbKey, false);
            if (!socat.HasExited)
                socat.Kill();
            socat.WaitForExit();
            File.Delete(PortName);
        }
    }
}
