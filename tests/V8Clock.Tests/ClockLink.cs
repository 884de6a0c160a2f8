using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

using V8ClockDevice;

namespace V8Clock.Tests
{
    /// <summary>
    /// A socat pseudo-terminal pair whose clock end the stand-in device's code answers; a test may
    /// alter a reply to play a faulty clock.
    /// </summary>
    public sealed class ClockLink : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "v8clock-test-" + Guid.NewGuid().ToString("N"));
        private readonly Process socat;
        private readonly SerialPort port;

        public volatile ClockDevice Device;
        // Takes the host's frame and the stand-in's reply, and returns the reply to send.
        public volatile Func<byte[], byte[], byte[]> Tamper;

        public ClockLink()
        {
            socat = ClockDevice.StartLink(folder);
            port = new SerialPort(Path.Combine(folder, "clock"), 9600);
            port.Open();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string HostPort
        {
            get { return Path.Combine(folder, "host"); }
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    byte[] frame = ClockDevice.ReadFrame(port);
                    byte[] reply = Device.Answer(frame);
                    if (reply != null && Tamper != null)
                        reply = Tamper(frame, reply);
                    if (reply != null)
                        port.Write(reply, 0, reply.Length);
                }
            }
            catch (Exception)
            {
                // The link was closed.
            }
        }

        public void Dispose()
        {
            socat.Kill();
            port.Close();
            Directory.Delete(folder, true);
        }
    }
}
