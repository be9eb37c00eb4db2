// Console start of the inverter/meter stand-in:
// dotnet run --project stubs/InverterSimulator -- <port> <map file>
using System;
using System.IO;
using System.Threading;
using InverterSimulator;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: InverterSimulator <port> <map file>");
    return 2;
}
ModbusSimulator simulator = new ModbusSimulator(File.ReadAllText(args[1]));
simulator.Start(int.Parse(args[0]));
Console.WriteLine("Modbus TCP simulator on 127.0.0.1:" + simulator.Port + " serving " + args[1] + " (Ctrl+C stops it)");
Thread.Sleep(Timeout.Infinite);
return 0;
