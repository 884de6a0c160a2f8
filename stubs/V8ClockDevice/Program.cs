// Starts the stand-in clock device (see ClockDevice.cs) on a socat pseudo-terminal pair.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace V8ClockDevice
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            ClockDevice device = new ClockDevice(args.Length > 0 ? args[0] : null);
            string folder = Path.Combine(Path.GetTempPath(), "v8clock");
            Process link = ClockDevice.StartLink(folder);
            // The link goes when the stand-in is stopped.
            Action<PosixSignalContext> stop = delegate { link.Kill(); };
            using PosixSignalRegistration terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, stop);
            using PosixSignalRegistration interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, stop);

            SerialPort port = new SerialPort(Path.Combine(folder, "clock"), 9600);
            port.Open();
            Console.WriteLine("Stand-in clock ready; port for PigeonClock.OpenPort: " + Path.Combine(folder, "host"));
            device.Serve(port);
        }
    }
}
