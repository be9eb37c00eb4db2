// STAND-IN for the inverter and its smart meter, which are not on these machines: a Modbus TCP
// server on 127.0.0.1 that answers function 03 (read holding registers) from a plain text register
// map. Map format: "unit N" starts the registers of unit ID N; then each line is a standard
// (1-based) register address followed by 16-bit words (decimal, negative decimal or 0x-hex) or
// float32 values written with a decimal point (two registers, high word first), laid out one after
// the other, or "fail" for a register whose read gets exception 04 (server device failure); "#"
// starts a comment. Unlisted registers of a known unit read 0; an unknown unit ID
// or another function code gets a Modbus exception reply.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace InverterSimulator
{
    public sealed class ModbusSimulator : IDisposable
    {
        private readonly Dictionary<byte, Dictionary<int, ushort>> units;
        private readonly HashSet<(byte, int)> failing = new HashSet<(byte, int)>();
        private TcpListener listener;

        public ModbusSimulator(string mapText)
        {
            units = Parse(mapText);
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        /// <summary>Listens on 127.0.0.1; port 0 takes an ephemeral port.</summary>
        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            _ = AcceptLoop();
        }

        public void Dispose()
        {
            listener?.Stop();
        }

        private async Task AcceptLoop()
        {
            try
            {
                while (true) _ = Serve(await listener.AcceptTcpClientAsync());
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // listener stopped
            }
        }

        private async Task Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    byte[] header = new byte[7];
                    while (await ReadExactly(stream, header))
                    {
                        int length = (header[4] << 8) | header[5];
                        if (header[2] != 0 || header[3] != 0 || length < 2) return;
                        byte[] pdu = new byte[length - 1];
                        if (!await ReadExactly(stream, pdu)) return;
                        byte[] reply = Answer(header[6], pdu);
                        byte[] frame = new byte[7 + reply.Length];
                        Array.Copy(header, frame, 4);
                        frame[4] = (byte)((reply.Length + 1) >> 8);
                        frame[5] = (byte)(reply.Length + 1);
                        frame[6] = header[6];
                        reply.CopyTo(frame, 7);
                        await stream.WriteAsync(frame);
                    }
                }
                catch (IOException)
                {
                    // client went away
                }
            }
        }

        private static async Task<bool> ReadExactly(NetworkStream stream, byte[] buffer)
        {
            for (int read = 0; read < buffer.Length;)
            {
                int n = await stream.ReadAsync(buffer, read, buffer.Length - read);
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        private byte[] Answer(byte unitId, byte[] pdu)
        {
            Dictionary<int, ushort> registers;
            if (!units.TryGetValue(unitId, out registers)) return new byte[] { (byte)(pdu[0] | 0x80), 0x0B };
            if (pdu[0] != 3) return new byte[] { (byte)(pdu[0] | 0x80), 0x01 };
            if (pdu.Length != 5) return new byte[] { 0x83, 0x03 };
            int start = (pdu[1] << 8) | pdu[2];
            int count = (pdu[3] << 8) | pdu[4];
            if (count < 1 || count > 125) return new byte[] { 0x83, 0x03 };
            if (start + count > 65536) return new byte[] { 0x83, 0x02 };

            byte[] reply = new byte[2 + 2 * count];
            reply[0] = 3;
            reply[1] = (byte)(2 * count);
            for (int i = 0; i < count; i++)
            {
                if (failing.Contains((unitId, start + 1 + i))) return new byte[] { 0x83, 0x04 };
                ushort word;
                registers.TryGetValue(start + 1 + i, out word);   // 0-based request, 1-based map
                reply[2 + 2 * i] = (byte)(word >> 8);
                reply[3 + 2 * i] = (byte)word;
            }
            return reply;
        }

        private Dictionary<byte, Dictionary<int, ushort>> Parse(string text)
        {
            Dictionary<byte, Dictionary<int, ushort>> map = new Dictionary<byte, Dictionary<int, ushort>>();
            Dictionary<int, ushort> unit = null;
            byte unitId = 0;
            string[] lines = text.Split('\n');
            for (int n = 0; n < lines.Length; n++)
            {
                string[] tokens = lines[n].Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length == 0) continue;
                try
                {
                    if (tokens[0] == "unit")
                    {
                        if (tokens.Length != 2) throw new FormatException("expected 'unit N'");
                        unit = new Dictionary<int, ushort>();
                        unitId = byte.Parse(tokens[1], CultureInfo.InvariantCulture);
                        map[unitId] = unit;
                        continue;
                    }
                    if (unit == null) throw new FormatException("registers before the first 'unit' line");
                    int address = int.Parse(tokens[0], CultureInfo.InvariantCulture);
                    for (int i = 1; i < tokens.Length; i++)
                    {
                        string t = tokens[i];
                        if (t == "fail")
                        {
                            failing.Add((unitId, address++));
                            continue;
                        }
                        if (t.Contains('.'))
                        {
                            uint bits = BitConverter.SingleToUInt32Bits(float.Parse(t, CultureInfo.InvariantCulture));
                            unit[address++] = (ushort)(bits >> 16);
                            unit[address++] = (ushort)bits;
                            continue;
                        }
                        int word = t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                            ? Convert.ToInt32(t.Substring(2), 16)
                            : int.Parse(t, CultureInfo.InvariantCulture);
                        if (word < short.MinValue || word > ushort.MaxValue) throw new FormatException(t + " does not fit 16 bits");
                        unit[address++] = (ushort)word;
                    }
                }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
                {
                    throw new FormatException("Register map line " + (n + 1) + ": " + e.Message, e);
                }
            }
            return map;
        }
    }
}
