// REPLACEMENT of the Modbus client library (EasyModbus), which cannot be had here. Only the
// members that Node.cs calls, doing Modbus TCP for real: function 03 (read holding registers)
// with an MBAP header and the unit identifier; a Modbus exception reply is raised as an exception.
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;

namespace EasyModbus
{
    public class ModbusClient
    {
        private TcpClient tcp;
        private NetworkStream stream;
        private ushort transactionId;

        public byte UnitIdentifier { get; set; } = 1;

        /// <summary>Milliseconds allowed for connecting and for each reply.</summary>
        public int ConnectionTimeout { get; set; } = 1000;

        public bool Connected
        {
            get { return tcp != null && tcp.Connected; }
        }

        public void Connect(string ipAddress, int port)
        {
            tcp = new TcpClient();
            try
            {
                if (!tcp.ConnectAsync(ipAddress, port).Wait(ConnectionTimeout))
                    throw new TimeoutException("Connect to " + ipAddress + ":" + port + " timed out after " + ConnectionTimeout + " ms");
            }
            catch (AggregateException e)
            {
                tcp.Close();
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            catch
            {
                tcp.Close();
                throw;
            }
            stream = tcp.GetStream();
            stream.ReadTimeout = ConnectionTimeout;
            stream.WriteTimeout = ConnectionTimeout;
        }

        /// <summary>Reads quantity registers from the 0-based startingAddress, one int (0..65535) each.</summary>
        public int[] ReadHoldingRegisters(int startingAddress, int quantity)
        {
            if (!Connected) throw new InvalidOperationException("Not connected");
            transactionId++;
            byte[] request =
            {
                (byte)(transactionId >> 8), (byte)transactionId, 0, 0, 0, 6, UnitIdentifier, 3,
                (byte)(startingAddress >> 8), (byte)startingAddress, (byte)(quantity >> 8), (byte)quantity
            };
            stream.Write(request, 0, request.Length);

            byte[] header = ReadExactly(7);
            int length = (header[4] << 8) | header[5];
            if (((header[0] << 8) | header[1]) != transactionId || header[2] != 0 || header[3] != 0 || length < 3)
                throw new IOException("Invalid Modbus TCP reply header");
            byte[] pdu = ReadExactly(length - 1);
            // A Modbus exception reply comes out of this stub as an IOException that carries the
            // code in its message. EasyModbus instead raises its own classes from
            // EasyModbus.Exceptions, such as StartingAddressInvalidException for code 2, so a
            // catch for those classes never fires here.
            if (pdu[0] == 0x83)
                throw new IOException("Modbus exception code " + pdu[1] + " (" + ExceptionText(pdu[1]) + ")");
            if (pdu[0] != 3 || pdu[1] != quantity * 2 || pdu.Length != 2 + quantity * 2)
                throw new IOException("Invalid Modbus reply to function 3");

            int[] registers = new int[quantity];
            for (int i = 0; i < quantity; i++)
                registers[i] = (pdu[2 + 2 * i] << 8) | pdu[3 + 2 * i];
            return registers;
        }

        public void Disconnect()
        {
            if (stream != null) stream.Close();
            if (tcp != null) tcp.Close();
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0) throw new IOException("Connection closed by the Modbus server");
                read += n;
            }
            return buffer;
        }

        private static string ExceptionText(byte code)
        {
            switch (code)
            {
                case 1: return "illegal function";
                case 2: return "illegal data address";
                case 3: return "illegal data value";
                case 4: return "server device failure";
                case 10: return "gateway path unavailable";
                case 11: return "gateway target device failed to respond";
                default: return "unknown";
            }
        }
    }
}
