/*
 * Runs the inverter node the way the engine would, one NodeContext cycle at a time, against
 * ModbusSimulator instances on loopback that are fed register maps. Each test gets a fresh node
 * and its own temporary persistence file. Serve starts a simulator on a free port, and Poll points
 * the node's Port at it, sets Trigger and runs a cycle. Assertions read the node's outputs after
 * the cycle, so the order is always: write inputs, execute, then read. Dispose stops the
 * simulators and removes the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using evrelia.Logic.FroniusInverter;
using InverterSimulator;
using LogicModule.ObjectModel;
using Xunit;

namespace FroniusInverter.Tests
{
    /// <summary>Drives the node as the engine does, against the register-map simulator on 127.0.0.1.</summary>
    public sealed class NodeTests : IDisposable
    {
        /// <summary>
        /// The SmartMeterTyp choice that turns meter polling on. The start test shows that the
        /// default is the no-meter choice.
        /// </summary>
        private const string MeterJa = "Smart Meter vorhanden";
        /// <summary>
        /// Read once from sample-map.txt next to the test assembly. Several tests edit this text
        /// with Replace or Substring, so its exact wording is part of what they rely on, in
        /// particular the 'unit 200' section and '49.98 -1200.0'.
        /// </summary>
        private static readonly string SampleMap = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample-map.txt"));

        /// <summary>
        /// A new GUID path for each instance. xUnit creates a new class instance for every test, so
        /// no test sees another test's stored trial start.
        /// </summary>
        private readonly string persistenceFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
        private readonly List<ModbusSimulator> simulators = new List<ModbusSimulator>();
        private readonly NodeContext context;
        private readonly Node node;

        /// <summary>
        /// The node is built before any cycle, so the start test can check the values it sets on
        /// construction. Only the IP address is set here; the port comes from Serve.
        /// </summary>
        public NodeTests()
        {
            context = new NodeContext(persistenceFile);
            node = new Node(context);
            node.IPAdresse.Value = "127.0.0.1";
        }

        /// <summary>
        /// Stops every simulator the test started and removes the persistence file. File.Delete
        /// does not throw when the file was never written.
        /// </summary>
        public void Dispose()
        {
            simulators.ForEach(s => s.Dispose());
            File.Delete(persistenceFile);
        }

        /// <summary>
        /// Port 0 lets the OS pick a free port, which is read back after Start. The simulator is
        /// kept in the list so that Dispose can stop it, and so that a test can stop it early
        /// through simulators[0].
        /// </summary>
        private int Serve(string map)
        {
            ModbusSimulator simulator = new ModbusSimulator(map);
            simulators.Add(simulator);
            simulator.Start(0);
            return simulator.Port;
        }

        /// <summary>Points the node at a new simulator (if a map is given) and runs one triggered cycle.</summary>
        private void Poll(string map = null, bool meter = false)
        {
            // Without a map the node keeps its current port, so a later Poll() talks to the same
            // simulator, or to nothing once that simulator is disposed.
            if (map != null) node.Port.Value = Serve(map);
            if (meter) node.SmartMeterTyp.Value = MeterJa;
            // Trigger has to be written in every cycle, because NodeContext.Execute clears WasSet
            // after each run. The no-trigger test shows that a poll happens only when a true
            // trigger was set in that same cycle.
            node.Trigger.Value = true;
            context.Execute(node);
        }

        // ---------------------------------- job 1: start ------------------------------------

        [Fact]
        public void NodeStartsWaitingForKeyWithMacAndParameterLimits()
        {
            // Checked before any Execute: the status text, the MAC format (six uppercase hex pairs
            // or UNBEKANNT) and the meter choice all exist from construction on.
            Assert.Equal("Warte auf Lizenzschlüssel...", node.LizenzStatus.Value);
            Assert.Matches("^([0-9A-F]{2}(:[0-9A-F]{2}){5}|UNBEKANNT)$", node.MacAdresse.Value);
            Assert.Equal("Kein Smart Meter", node.SmartMeterTyp.Value);
            // Each of these writes is refused by the engine-side IntValueObject range check, which
            // throws ArgumentException before the value is stored.
            Assert.Throws<ArgumentException>(() => node.Port.Value = 65536);
            Assert.Throws<ArgumentException>(() => node.WR_SlaveID.Value = 248);
            Assert.Throws<ArgumentException>(() => node.Meter_SlaveID.Value = 0);
            Assert.Throws<ArgumentException>(() => node.Timeout_ms.Value = 499);
        }

        // ---------------------------------- job 2: licence and trial ------------------------

        [Fact]
        public void FreshTrialLicensesStoresStartAndKeepsItOverRestart()
        {
            // A cycle without a trigger still evaluates the licence. With no stored start this
            // counts as the first start, so the node records the time and reports the full 12
            // hours.
            context.Execute(node);
            Assert.True(node.LizenzGueltig.Value);
            Assert.Equal("Testzeitraum – noch 12 h", node.LizenzStatus.Value);
            string stored = context.GetService<IPersistenceService>().GetValue(node, "ErsterStart");
            DateTime start = DateTime.Parse(stored, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            Assert.InRange((DateTime.Now - start).TotalMinutes, 0, 1);

            // A new context on the same file plus a new node stand for a restart. The persistence
            // key is the node type's full name plus the key, so the new instance reads the same
            // entry, and the stored start must not be overwritten.
            NodeContext restarted = new NodeContext(persistenceFile);
            Node again = new Node(restarted);
            restarted.Execute(again);
            Assert.Equal(stored, restarted.GetService<IPersistenceService>().GetValue(again, "ErsterStart"));
        }

        [Fact]
        public void ExpiredTrialGatesEveryOutputWithoutOrWithInvalidKey()
        {
            // A start 13 hours back puts the trial past its 12 hours. The map and meter are served
            // anyway, so zero outputs show that the licence gates them, not that a device is
            // missing.
            context.GetService<IPersistenceService>().SetValue(node, "ErsterStart", DateTime.Now.AddHours(-13).ToString("o"));
            Poll(SampleMap, meter: true);
            Assert.False(node.LizenzGueltig.Value);
            Assert.Equal("Testzeitraum abgelaufen – Lizenzschlüssel erforderlich", node.LizenzStatus.Value);
            Assert.Equal(node.LizenzStatus.Value, node.WR_Debug.Value);
            Assert.False(node.Verbunden.Value);
            Assert.Equal(0, node.WR_AC_Leistung_W.Value);
            Assert.Equal(0, node.Meter_Leistung_W.Value);

            // Entering a key that the node does not accept changes the status text, but every
            // output stays gated.
            node.LizenzKey.Value = Convert.ToBase64String(new byte[256]);
            Poll();
            Assert.False(node.LizenzGueltig.Value);
            Assert.Equal("Ungültige Lizenz", node.LizenzStatus.Value);
            Assert.Equal(0, node.WR_AC_Leistung_W.Value);
        }

        // ---------------------------------- jobs 3-5: inverter ------------------------------

        [Fact]
        public void InverterFloatModelIsDecoded()
        {
            Poll(SampleMap);
            Assert.True(node.Verbunden.Value);
            Assert.False(node.Fehler.Value);
            Assert.StartsWith("OK | Modelle: 1,113,122,124,160", node.WR_Debug.Value);
            // Assert.Equal compares doubles exactly, and a float32 such as 26.7 widens to
            // 26.700000762939453, so these checks hold only if the node's outputs land on the
            // decimal values.
            Assert.Equal(new double[] { 26.7, 8.9, 8.8, 9.0 }, new[] { node.WR_AC_Strom_Gesamt_A.Value, node.WR_AC_Strom_L1_A.Value, node.WR_AC_Strom_L2_A.Value, node.WR_AC_Strom_L3_A.Value });
            Assert.Equal(new double[] { 400.1, 399.8, 401.2 }, new[] { node.WR_AC_Spannung_L1L2_V.Value, node.WR_AC_Spannung_L2L3_V.Value, node.WR_AC_Spannung_L1L3_V.Value });
            Assert.Equal(new double[] { 230.5, 231.2, 229.8 }, new[] { node.WR_AC_Spannung_L1N_V.Value, node.WR_AC_Spannung_L2N_V.Value, node.WR_AC_Spannung_L3N_V.Value });
            Assert.Equal(new double[] { 6150, 50.01, 6180, -310 }, new[] { node.WR_AC_Leistung_W.Value, node.WR_AC_Frequenz_Hz.Value, node.WR_AC_Scheinleistung_VA.Value, node.WR_AC_Blindleistung_VAr.Value });
            Assert.Equal(12345678, node.WR_AC_Energie_Gesamt_Wh.Value);
            Assert.Equal(41.5, node.WR_Temperatur_C.Value);
            Assert.Equal(4, node.WR_Status.Value);
        }

        [Fact]
        public void DcInputsAndBatteryFromMpptStorageEntriesAndStorageModel()
        {
            Poll(SampleMap);
            Assert.Equal(new double[] { 3502, 412, 8.5, 2002, 385, 5.2, 0 }, new[] { node.WR_DC1_Leistung_W.Value, node.WR_DC1_Spannung_V.Value, node.WR_DC1_Strom_A.Value,
                node.WR_DC2_Leistung_W.Value, node.WR_DC2_Spannung_V.Value, node.WR_DC2_Strom_A.Value, node.WR_DC3_Leistung_W.Value });
            Assert.True(node.Batt_Vorhanden.Value);
            // Battery power equals charge minus discharge: 0 − 800 = −800. The same relation gives
            // −100 in the position test below.
            Assert.Equal(new double[] { 0, 800, -800, 410.5 }, new[] { node.Batt_Laden_W.Value, node.Batt_Entladen_W.Value, node.Batt_Leistung_W.Value, node.Batt_Spannung_V.Value });
            Assert.Equal(65.3, node.Batt_SOC_Prozent.Value);
            Assert.Equal(3, node.Batt_Status.Value);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UnnamedMpptEntriesAreStorageByPositionOnlyWithStorageModel(bool storageModel)
        {
            // 113 at 40003, 160 at 40065 with three entries without IDStr, then 124 or the end.
            Poll("unit 1\n40001 0x5375 0x6E53\n40003 113 60\n40065 160 68\n40073 3\n" +
                 "40084 1 300 100\n40104 2 300 200\n40124 3 300 300\n" +
                 (storageModel ? "40135 124 24\n40161 0xFFFF\n" : "40135 0xFFFF\n"));
            // The header offsets follow from each length: 40003 + 2 + 60 = 40065, 40065 + 2 + 68 =
            // 40135, and 40135 + 2 + 24 = 40161 for the end marker. The entries sit 20 registers
            // apart, starting at 40084.
            Assert.Equal(storageModel, node.Batt_Vorhanden.Value);
            Assert.Equal(storageModel, node.WR_Debug.Value.Contains("Batterie ueber Position erkannt"));
            Assert.Equal(100, node.WR_DC1_Leistung_W.Value);
            double[] rest = { node.WR_DC2_Leistung_W.Value, node.WR_DC3_Leistung_W.Value, node.Batt_Laden_W.Value, node.Batt_Entladen_W.Value, node.Batt_Leistung_W.Value };
            // The assertions track the third word of each entry line. Entry 1 (100) is always DC1.
            // Entries 2 and 3 (200 and 300) become battery charge and discharge only when model
            // 124 follows, giving 200 − 300 = −100; otherwise they are DC2 and DC3.
            Assert.Equal(storageModel ? new double[] { 0, 0, 200, 300, -100 } : new double[] { 200, 300, 0, 0, 0 }, rest);
        }

        [Fact]
        public void IsolationResistanceIsScaledToMegaohm()
        {
            Poll(SampleMap);
            Assert.Equal(2.35, node.WR_Isolation_MOhm.Value);
        }

        // ---------------------------------- job 6: smart meter ------------------------------

        [Fact]
        public void SmartMeterFloatModelIsDecoded()
        {
            // The debug text names model 213 at register 40070 inside the sample map's 'unit 200'
            // section.
            Poll(SampleMap, meter: true);
            Assert.False(node.Meter_Fehler.Value);
            Assert.Equal("OK (Modell 213 ab Register 40070)", node.Meter_Debug.Value);
            Assert.Equal(new double[] { 15.3, 5.1, 4.9, 5.3 }, new[] { node.Meter_Strom_Gesamt_A.Value, node.Meter_Strom_L1_A.Value, node.Meter_Strom_L2_A.Value, node.Meter_Strom_L3_A.Value });
            Assert.Equal(new double[] { 230.4, 231.1, 229.6, 49.98 }, new[] { node.Meter_Spannung_L1_V.Value, node.Meter_Spannung_L2_V.Value, node.Meter_Spannung_L3_V.Value, node.Meter_Frequenz_Hz.Value });
            // In this map a negative total meter power stands for export; the grid test below
            // splits it by sign.
            Assert.Equal(new double[] { -1200, -400, -380, -420 }, new[] { node.Meter_Leistung_W.Value, node.Meter_Leistung_L1_W.Value, node.Meter_Leistung_L2_W.Value, node.Meter_Leistung_L3_W.Value });
            Assert.Equal(new double[] { 1250, 415, 395, 440 }, new[] { node.Meter_Scheinleistung_VA.Value, node.Meter_Scheinleistung_L1_VA.Value, node.Meter_Scheinleistung_L2_VA.Value, node.Meter_Scheinleistung_L3_VA.Value });
            Assert.Equal(new double[] { 150, 50, 45, 55 }, new[] { node.Meter_Blindleistung_VAr.Value, node.Meter_Blindleistung_L1_VAr.Value, node.Meter_Blindleistung_L2_VAr.Value, node.Meter_Blindleistung_L3_VAr.Value });
            Assert.Equal(new double[] { -0.96, -0.96, -0.96, -0.95 }, new[] { node.Meter_Leistungsfaktor.Value, node.Meter_Leistungsfaktor_L1.Value, node.Meter_Leistungsfaktor_L2.Value, node.Meter_Leistungsfaktor_L3.Value });
            Assert.Equal(4567890, node.Netz_Energie_Einsp_Wh.Value);
            Assert.Equal(2345678, node.Netz_Energie_Bezug_Wh.Value);
        }

        [Theory]
        [InlineData("-1200.0", 0, 1200, 4950)]
        [InlineData("500.0", 500, 0, 6650)]
        public void GridPowerIsSplitBySignIntoImportExportAndHouseConsumption(string meterWatt, double import, double export, double house)
        {
            // The Replace works only while the sample map holds the frequency directly followed by
            // the total power. In both cases house consumption equals the inverter's 6150 W plus
            // the meter reading: 6150 − 1200 = 4950 and 6150 + 500 = 6650.
            Poll(SampleMap.Replace("49.98 -1200.0", "49.98 " + meterWatt), meter: true);
            Assert.Equal(import, node.Netz_Bezug_W.Value);
            Assert.Equal(export, node.Netz_Einspeisung_W.Value);
            Assert.Equal(house, node.Hausverbrauch_W.Value);
        }

        // ---------------------------------- job 7: communication faults ---------------------

        [Fact]
        public void NothingListeningReportsErrorAndFiveFailuresInARowZeroTheOutputs()
        {
            Poll(SampleMap, meter: true);
            Assert.Equal(6150, node.WR_AC_Leistung_W.Value);
            // Stopping the listener leaves the port closed, so every later Poll gets a refused
            // connection on both the inverter and the meter reads.
            simulators[0].Dispose();
            for (int i = 1; i <= 5; i++)
            {
                // Checked before each failing poll, so after failures one to four the last good
                // values must still be held.
                Assert.Equal(6150, node.WR_AC_Leistung_W.Value);
                Assert.Equal(-1200, node.Meter_Leistung_W.Value);
                Poll();
                Assert.True(node.Fehler.Value);
                Assert.True(node.Meter_Fehler.Value);
                Assert.False(node.Verbunden.Value);
                // This check relies on the socket error text containing 'refused', compared
                // without regard to case.
                Assert.Contains("refused", node.WR_Debug.Value, StringComparison.OrdinalIgnoreCase);
            }
            // Only after the fifth failure in a row are the outputs reset to zero, the battery
            // ones included.
            Assert.Equal(0, node.WR_AC_Leistung_W.Value);
            Assert.Equal(0, node.Batt_SOC_Prozent.Value);
            Assert.Equal(0, node.Meter_Leistung_W.Value);
        }

        [Theory]
        [InlineData("unit 1\n", "Keine SunSpec-Kennung gefunden. Modbus TCP aktiv?")]
        [InlineData("unit 1\n40001 0x5375 0x6E53 113 60\n40065 fail\n", "Keine SunSpec-Kennung gefunden. Modbus TCP aktiv?")]
        [InlineData("unit 1\n40001 0x5375 0x6E53 103 50\n40055 0xFFFF\n", "SunSpec-Typ ist int+SF (Modell 103). Unter Kommunikation - Modbus auf float umstellen.")]
        [InlineData("unit 1\n40001 0x5375 0x6E53 1 65\n40070 0xFFFF\n", "Kein Wechselrichter-Modell gefunden.")]
        public void InverterWithoutFloatModelReportsWhyAndIsScannedAgainNextTime(string map, string message)
        {
            // The four maps cover these cases: no marker at all; a marker whose model walk reaches
            // 40065, which answers exception 04; model 103 only, ending at 40003 + 2 + 50 = 40055;
            // and model 1 only, ending at 40003 + 2 + 65 = 40070.
            Poll(map);
            Assert.True(node.Fehler.Value);
            Assert.Equal(message, node.WR_Debug.Value);

            // The second Poll starts a new simulator with a good map. Its success shows that a
            // failed scan is not kept and the model search runs again.
            Poll(SampleMap);
            Assert.False(node.Fehler.Value);
            Assert.Equal(6150, node.WR_AC_Leistung_W.Value);
        }

        [Theory]
        [InlineData("unit 200\n40001 0x5375 0x6E53 203 105\n40110 0xFFFF\n", "SunSpec-Typ ist int+SF (Modell 203). Im Wechselrichter auf float umstellen.")]
        [InlineData("", "Keine SunSpec-Kennung am Zaehler gefunden")]
        public void MeterWithoutFloatModelReportsWhyWhileInverterStillPolls(string meterMap, string message)
        {
            // The sample map's meter section starts at 'unit 200' and runs to the end, so it is
            // cut off and replaced. The model 203 block ends at 40003 + 2 + 105 = 40110. With an
            // empty replacement, unit 200 is unknown to the simulator, which answers with a Modbus
            // exception.
            Poll(SampleMap.Substring(0, SampleMap.IndexOf("unit 200")) + meterMap, meter: true);
            Assert.True(node.Meter_Fehler.Value);
            Assert.Equal(message, node.Meter_Debug.Value);
            Assert.Equal(6150, node.WR_AC_Leistung_W.Value);
            // Without a usable meter reading, house consumption stays 0 while the inverter values
            // still arrive.
            Assert.Equal(0, node.Hausverbrauch_W.Value);
        }

        [Fact]
        public void NoPollWithoutATrueTriggerInThisCycle()
        {
            // The first cycle leaves Trigger unwritten and the second writes false; neither of
            // them may read the inverter.
            node.Port.Value = Serve(SampleMap);
            context.Execute(node);
            node.Trigger.Value = false;
            context.Execute(node);
            Assert.False(node.Verbunden.Value);
            Assert.Equal(0, node.WR_AC_Leistung_W.Value);

            node.Trigger.Value = true;
            context.Execute(node);
            Assert.Equal(6150, node.WR_AC_Leistung_W.Value);
        }
    }
}
