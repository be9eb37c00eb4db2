/*
 * Polls a Fronius inverter over Modbus TCP, and optionally a smart meter at the same IP and port,
 * and publishes the SunSpec readings as outputs of a logic node. Execute first settles licensing,
 * which needs either a verified key or a 12-hour trial whose start is persisted. Then, on a true
 * trigger, it reads the meter before the inverter, so the house consumption is computed from grid
 * values read in the same cycle. Each read opens its own ModbusClient and finds the SunSpec model
 * blocks via ScanneModelle. The model-to-address map is cached until an error clears it. Helpers
 * turn register pairs into floats, apply scale factors and round, and a per-device failure counter
 * zeroes outputs only after several failures in a row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LogicModule.Nodes.Helpers;
using LogicModule.ObjectModel;
using LogicModule.ObjectModel.TypeSystem;
using EasyModbus;
using Licensing;

namespace evrelia.Logic.FroniusInverter
{
    /// <summary>
    /// State lives across Execute calls: cached model maps, failure counters, licensing flags and
    /// the trial start all persist between triggers. The order in which Execute updates them
    /// therefore matters.
    /// </summary>
    public class Node : LogicNodeBase
    {
        /// <summary>
        /// Used only by the constructor to create every parameter, input and output value object.
        /// </summary>
        private readonly ITypeService typeService;
        /// <summary>
        /// Used by GetPersistString and SetPersistString to keep the trial start time across
        /// restarts of the node.
        /// </summary>
        private readonly IPersistenceService _persistenceService;

        // ====================================================================================
        // Smart-Meter-Typ (Enum)
        // ====================================================================================
        private const string METER_KEIN = "Kein Smart Meter";
        /// <summary>
        /// These two strings are both the enum choices and the stored parameter value. Execute
        /// compares SmartMeterTyp.Value with METER_JA, so changing either string changes which
        /// saved configurations enable the meter.
        /// </summary>
        private const string METER_JA   = "Smart Meter vorhanden";

        // ====================================================================================
        // Modbus-Adressierung: Fronius SunSpec nutzt 1-basierte Adressen
        // (Register-Adresse im Standard, z.B. 40003). EasyModbus arbeitet 0-basiert
        // -> Offset 1 abziehen. Beim Lesen: startIndex = Standardadresse - 1.
        // ====================================================================================
        private const uint SUNS_MARKER = 0x53756E53; // "SunS"
        // Inverter-Modelle (alle Phasenvarianten)
        private const int MDL_INV_FLOAT_1PH = 111;
        /// <summary>
        /// ErstesVorhandenes checks these in the order three-phase, two-phase, one-phase, so the
        /// three-phase model wins if a device reports several.
        /// </summary>
        private const int MDL_INV_FLOAT_2PH = 112;
        private const int MDL_INV_FLOAT_3PH = 113;
        private const int MDL_INV_INT_1PH   = 101;
        private const int MDL_INV_INT_2PH   = 102;
        private const int MDL_INV_INT_3PH   = 103;
        private const int MDL_STATUS   = 122;   // Isolation, InvStateCpy
        private const int MDL_MPPT     = 160;   // DC-Eingaenge
        private const int MDL_STORAGE  = 124;   // Batteriespeicher (SOC)
        // Inverter-Modell (101/111/113), Startregister des Blocks (exkl. ID)
        private const int OFF_A   = 0;   // I_AC_Current          +0/+1  A
        /// <summary>
        /// These index the 50-register array that LeseInverterModell reads from the first data
        /// register. Each value is a two-register float, which is why the offsets step by 2.
        /// </summary>
        private const int OFF_APHA = 2;
        private const int OFF_APHB = 4;
        private const int OFF_APHC = 6;
        private const int OFF_PPVAB = 8;
        private const int OFF_PPVBC = 10;
        private const int OFF_PPVCA = 12;
        private const int OFF_PHVA = 14;
        private const int OFF_PHVB = 16;
        private const int OFF_PHVC = 18;
        private const int OFF_W   = 20;  // I_AC_Power            +20/+21 W
        private const int OFF_HZ  = 22;  // I_AC_Frequency        +22/+23 Hz
        private const int OFF_VA  = 24;
        private const int OFF_VAR = 26;
        // Energiezaehler (in Wh) als float32 ab +30
        private const int OFF_WH  = 30;  // I_AC_Energy_WH
        private const int OFF_TMP = 38;  // I_Temp_Cab
        private const int OFF_ST  = 46;  // I_Status (uint16)
        // MPPT-Modell (160) - Konfiguration, relativ zum Block-Anfang (inkl. ID+L)
        private const int MPPT_DCA_SF = 2;
        private const int MPPT_DCV_SF = 3;
        private const int MPPT_DCW_SF = 4;
        private const int MPPT_N      = 8;   // Anzahl der MPPT-Eintraege
        private const int MPPT_MOD_1  = 10;  // erste Eintragsstruktur, je 20 Register
        private const int MPPT_MOD_SZ = 20;
        // Struktur eines MPPT-Eintrags (relative Startregister in der Struktur)
        private const int MOD_IDSTR  = 1;   // 8 Register ASCII (z.B. "StCha")
        private const int MOD_DCA    = 9;   // DC_Current      +SF
        private const int MOD_DCV    = 10;  // DC_Voltage      +SF
        private const int MOD_DCW    = 11;  // DC_Power        +SF
        // Batteriespeicher-Modell (124)
        private const int ST_CHASTATE  = 8;   // ChaState (Ladezustand SOC)
        private const int ST_CHAST     = 11;  // ChaSt (Ladestatus)
        private const int ST_CHASTATE_SF = 22; // Skalenfaktor SOC
        // Status-Modell (122) Isolation - Register relativ zum Block (hier: Block-Start absolut)
        private const int STA_RIS    = 44;  // Isolationswiderstand
        private const int STA_RIS_SF = 45;  // dessen Skalenfaktor
        // Smart-Meter-Modell (211/201) - alle Offsets aus den Fronius-Dokumenten:
        // relativ zum Block-Start (Standardadresse 40084).
        private const int M_A     = 2;
        /// <summary>
        /// Like M_A, these index the 100-register array read from the meter model's ID register.
        /// Each float spans two registers, so consecutive offsets differ by 2, with gaps where
        /// registers are not used.
        /// </summary>
        private const int M_APHA  = 4;
        private const int M_APHB  = 6;
        private const int M_APHC  = 8;
        private const int M_PHVA  = 12;
        private const int M_PHVB  = 14;
        private const int M_PHVC  = 16;
        private const int M_HZ    = 26;
        private const int M_W     = 28;
        private const int M_WPHA  = 30;
        private const int M_WPHB  = 32;
        private const int M_WPHC  = 34;
        private const int M_VA    = 36;
        private const int M_VAPHA = 38;
        private const int M_VAPHB = 40;
        private const int M_VAPHC = 42;
        private const int M_VAR    = 44;
        private const int M_VARPHA = 46;
        private const int M_VARPHB = 48;
        private const int M_VARPHC = 50;
        private const int M_PF    = 52;
        private const int M_PFPHA = 54;
        private const int M_PFPHB = 56;
        private const int M_PFPHC = 58;
        private const int M_WHEXP = 60;  // WH_EXP   Einspeisung
        private const int M_WHIMP = 68;  // WH_IMP   Bezug

        // Fehlerzähler - erst nach N aufeinanderfolgenden Fehlern Ausgänge zurücksetzen
        // (verhindert Flackern bei einzelnen Kommunikationsfehlern)
        private int _wrFehlerZaehler = 0;
        /// <summary>
        /// Kept separate from the inverter counter, so meter failures are counted on their own.
        /// Each counter goes back to 0 after a successful read of its device.
        /// </summary>
        private int _meterFehlerZaehler = 0;
        /// <summary>
        /// With a threshold of 5, the first four consecutive failures keep the last good values and
        /// only set the error flag and debug text. The fifth failure zeroes the outputs.
        /// </summary>
        private const int FEHLER_SCHWELLE = 5;
        // Gefundene Modelle werden gemerkt (Scan passiert nur nach Verbindungs-/Fehlerwechsel)
        private Dictionary<int, int> _wrModelle = null;
        /// <summary>
        /// A null or empty map means "scan again". Every error path sets the map to null, so the
        /// next trigger walks the SunSpec chain from the start.
        /// </summary>
        private Dictionary<int, int> _meterModelle = null;

        // ====================================================================================
        // Lizenzpruefung:
        //   - Prüft Lizenzkey gegen MAC-Adresse des dll-Entschluesseler-Moduls
        //   - Ohne gueltigen Lizenzkey laeuft das Node 12 Stunden Testzeitraum
        //   - Nach dem Testzeitraum werden keine Werte mehr gelesen, die Ausgaenge
        //     werden zurueckgesetzt.
        // ====================================================================================
        private bool _keyGueltig = false;              // Lizenzkey aktuell gültig

        private const double LIZENZ_RETRY_SEK = 60; // erneutes Probieren alle n Sek., falls Entschlüsseler beim Start noch nicht bereit war
        private bool _isLicensed = false;              // Testzeitraum ODER gueltiger Key (aktuelle Gesamt-Licenz)

        // Testzeitraum
        private const double TRIAL_STUNDEN = 12.0;
        /// <summary>
        /// Guards IstImTestzeitraum so the persisted start time is loaded, or first written, only
        /// once per node instance. After that, _ersterStart is used from memory.
        /// </summary>
        private bool _ersterStartGeladen = false;
        private DateTime _ersterStart = DateTime.MinValue;

        // MPPT-Diagnose (Typen der DC-Eingaenge, siehe LeseMpptModell)
        private string _mpptInfo = "";

        // Lizenz-Neuprüfung: nur beim Start bzw. geänderter Lizenz-Schlüssel
        private bool _lizenzNochNiePrueft = true;
        /// <summary>
        /// Holds the time of the last VerifyLicenseKey call and is used only to space out retries
        /// of a present but invalid key. Its initial DateTime.MinValue makes the first retry check
        /// pass immediately.
        /// </summary>
        private DateTime _letzteLizenzPruefung = DateTime.MinValue;

        /// <summary>
        /// Throws if the context or the type service is missing. It then creates all value objects
        /// with their defaults and limits. No device communication happens here.
        /// </summary>
        public Node(INodeContext context) : base(context)
        {
            context.ThrowIfNull("context");
            typeService = context.GetService<ITypeService>();
            typeService.ThrowIfNull("typeService");
            _persistenceService = context.GetService<IPersistenceService>();

            // --------------------------------------------------------------------------------
            // Parameter
            // --------------------------------------------------------------------------------
            IPAdresse = typeService.CreateString("STRING", "IP-Adresse", "192.168.1.1");

            // MinValue and MaxValue restrict the editable value to the TCP port range 1..65535.
            Port = typeService.CreateInt("INTEGER", "Port", 502);
            Port.MinValue = 1;
            Port.MaxValue = 65535;

            // 247 is the highest regular Modbus unit address. The value is later cast to byte for
            // UnitIdentifier, and this range keeps that cast lossless.
            WR_SlaveID = typeService.CreateInt("INTEGER", "Slave ID Wechselrichter", 1);
            WR_SlaveID.MinValue = 1;
            WR_SlaveID.MaxValue = 247;

            // Defaults to no meter. Until the user selects METER_JA, Execute skips LeseSmartMeter
            // and zeroes the meter outputs on every trigger.
            SmartMeterTyp = typeService.CreateEnum("FroniusMeterTyp", METER_KEIN,
                new[] { METER_KEIN, METER_JA });
            SmartMeterTyp.Name = "Smart Meter";
            SmartMeterTyp.Value = METER_KEIN;

            // Geraete-ID des Smart Meters, 1 bis 247
            Meter_SlaveID = typeService.CreateInt("INTEGER", "Modbus Geräte-ID Smart Meter", 200);
            // The meter is addressed under its own unit ID but through the same IP address and
            // port as the inverter.
            Meter_SlaveID.MinValue = 1;
            Meter_SlaveID.MaxValue = 247;

            // Used as ConnectionTimeout for both devices. Execute paths fall back to 10000 ms when
            // the value is unset.
            Timeout_ms = typeService.CreateInt("INTEGER", "Timeout [ms]", 10000);
            Timeout_ms.MinValue = 500;
            Timeout_ms.MaxValue = 60000;

            // Only a value that was set in this call and is true starts a read cycle. A false
            // value or an unchanged input does nothing beyond the licence handling.
            Trigger = typeService.CreateBool("BINARY", "Trigger (Abfrage)", false);
            // Empty by default. A blank key leaves the node working only while the trial period
            // lasts.
            LizenzKey = typeService.CreateString("STRING", "Lizenzschlüssel", "");

            // --------------------------------------------------------------------------------
            // Wechselrichter-Ausgänge
            // --------------------------------------------------------------------------------
            WR_AC_Leistung_W        = typeService.CreateDouble("NUMBER", "WR AC-Leistung [W]", 0.0, "W");
            WR_AC_Frequenz_Hz       = typeService.CreateDouble("NUMBER", "WR AC-Frequenz [Hz]", 0.0, "Hz");
            WR_AC_Scheinleistung_VA = typeService.CreateDouble("NUMBER", "WR AC-Scheinleistung [VA]", 0.0, "VA");
            WR_AC_Blindleistung_VAr = typeService.CreateDouble("NUMBER", "WR AC-Blindleistung [VAr]", 0.0, "VAr");

            WR_AC_Strom_Gesamt_A    = typeService.CreateDouble("NUMBER", "WR AC-Strom Gesamt [A]", 0.0, "A");
            WR_AC_Strom_L1_A        = typeService.CreateDouble("NUMBER", "WR AC-Strom L1 [A]", 0.0, "A");
            WR_AC_Strom_L2_A        = typeService.CreateDouble("NUMBER", "WR AC-Strom L2 [A]", 0.0, "A");
            WR_AC_Strom_L3_A        = typeService.CreateDouble("NUMBER", "WR AC-Strom L3 [A]", 0.0, "A");

            WR_AC_Spannung_L1N_V    = typeService.CreateDouble("NUMBER", "WR AC-Spannung L1-N [V]", 0.0, "V");
            WR_AC_Spannung_L2N_V    = typeService.CreateDouble("NUMBER", "WR AC-Spannung L2-N [V]", 0.0, "V");
            WR_AC_Spannung_L3N_V    = typeService.CreateDouble("NUMBER", "WR AC-Spannung L3-N [V]", 0.0, "V");
            WR_AC_Spannung_L1L2_V   = typeService.CreateDouble("NUMBER", "WR AC-Spannung L1-L2 [V]", 0.0, "V");
            WR_AC_Spannung_L2L3_V   = typeService.CreateDouble("NUMBER", "WR AC-Spannung L2-L3 [V]", 0.0, "V");
            WR_AC_Spannung_L1L3_V   = typeService.CreateDouble("NUMBER", "WR AC-Spannung L1-L3 [V]", 0.0, "V");

            WR_AC_Energie_Gesamt_Wh = typeService.CreateDouble("NUMBER", "WR AC-Energie Gesamt [Wh]", 0.0, "Wh");

            WR_DC1_Leistung_W       = typeService.CreateDouble("NUMBER", "WR DC-Leistung PV1 [W]", 0.0, "W");
            WR_DC2_Leistung_W       = typeService.CreateDouble("NUMBER", "WR DC-Leistung PV2 [W]", 0.0, "W");
            WR_DC3_Leistung_W       = typeService.CreateDouble("NUMBER", "WR DC-Leistung PV3 [W]", 0.0, "W");
            WR_DC4_Leistung_W       = typeService.CreateDouble("NUMBER", "WR DC-Leistung PV4 [W]", 0.0, "W");

            WR_DC1_Spannung_V       = typeService.CreateDouble("NUMBER", "WR DC-Spannung PV1 [V]", 0.0, "V");
            WR_DC2_Spannung_V       = typeService.CreateDouble("NUMBER", "WR DC-Spannung PV2 [V]", 0.0, "V");
            WR_DC3_Spannung_V       = typeService.CreateDouble("NUMBER", "WR DC-Spannung PV3 [V]", 0.0, "V");
            WR_DC4_Spannung_V       = typeService.CreateDouble("NUMBER", "WR DC-Spannung PV4 [V]", 0.0, "V");

            WR_DC1_Strom_A          = typeService.CreateDouble("NUMBER", "WR DC-Strom PV1 [A]", 0.0, "A");
            WR_DC2_Strom_A          = typeService.CreateDouble("NUMBER", "WR DC-Strom PV2 [A]", 0.0, "A");
            WR_DC3_Strom_A          = typeService.CreateDouble("NUMBER", "WR DC-Strom PV3 [A]", 0.0, "A");
            WR_DC4_Strom_A          = typeService.CreateDouble("NUMBER", "WR DC-Strom PV4 [A]", 0.0, "A");

            WR_Status               = typeService.CreateInt("INTEGER", "WR Status", 0);
            WR_Temperatur_C         = typeService.CreateDouble("NUMBER", "WR Temperatur [°C]", 0.0, "°C");
            WR_Isolation_MOhm       = typeService.CreateDouble("NUMBER", "WR Isolationswiderstand [MΩ]", 0.0, "MΩ");

            // Batteriespeicher
            Batt_SOC_Prozent    = typeService.CreateDouble("NUMBER", "Batterie SOC [%]", 0.0, "%");
            Batt_Leistung_W     = typeService.CreateDouble("NUMBER", "Batterie Leistung [W] (+Laden/-Entladen)", 0.0, "W");
            Batt_Laden_W        = typeService.CreateDouble("NUMBER", "Batterie Laden [W]", 0.0, "W");
            Batt_Entladen_W     = typeService.CreateDouble("NUMBER", "Batterie Entladen [W]", 0.0, "W");
            Batt_Spannung_V     = typeService.CreateDouble("NUMBER", "Batterie Spannung [V]", 0.0, "V");
            Batt_Status         = typeService.CreateInt("INTEGER", "Batterie Ladestatus", 0);
            Batt_Vorhanden      = typeService.CreateBool("BINARY", "Batterie vorhanden", false);

            // --------------------------------------------------------------------------------
            // Smart-Meter-Ausgänge
            // --------------------------------------------------------------------------------
            Meter_Leistung_W        = typeService.CreateDouble("NUMBER", "Meter Leistung [W] (+Bezug/-Einspeisung)", 0.0, "W");
            Meter_Leistung_L1_W     = typeService.CreateDouble("NUMBER", "Meter Leistung L1 [W]", 0.0, "W");
            Meter_Leistung_L2_W     = typeService.CreateDouble("NUMBER", "Meter Leistung L2 [W]", 0.0, "W");
            Meter_Leistung_L3_W     = typeService.CreateDouble("NUMBER", "Meter Leistung L3 [W]", 0.0, "W");
            Meter_Frequenz_Hz       = typeService.CreateDouble("NUMBER", "Meter Frequenz [Hz]", 0.0, "Hz");
            Meter_Strom_Gesamt_A    = typeService.CreateDouble("NUMBER", "Meter Strom Gesamt [A]", 0.0, "A");
            Meter_Strom_L1_A        = typeService.CreateDouble("NUMBER", "Meter Strom L1 [A]", 0.0, "A");
            Meter_Strom_L2_A        = typeService.CreateDouble("NUMBER", "Meter Strom L2 [A]", 0.0, "A");
            Meter_Strom_L3_A        = typeService.CreateDouble("NUMBER", "Meter Strom L3 [A]", 0.0, "A");
            Meter_Spannung_L1_V     = typeService.CreateDouble("NUMBER", "Meter Spannung L1-N [V]", 0.0, "V");
            Meter_Spannung_L2_V     = typeService.CreateDouble("NUMBER", "Meter Spannung L2-N [V]", 0.0, "V");
            Meter_Spannung_L3_V     = typeService.CreateDouble("NUMBER", "Meter Spannung L3-N [V]", 0.0, "V");
            Meter_Scheinleistung_VA = typeService.CreateDouble("NUMBER", "Meter Scheinleistung [VA]", 0.0, "VA");
            Meter_Scheinleistung_L1_VA = typeService.CreateDouble("NUMBER", "Meter Scheinleistung L1 [VA]", 0.0, "VA");
            Meter_Scheinleistung_L2_VA = typeService.CreateDouble("NUMBER", "Meter Scheinleistung L2 [VA]", 0.0, "VA");
            Meter_Scheinleistung_L3_VA = typeService.CreateDouble("NUMBER", "Meter Scheinleistung L3 [VA]", 0.0, "VA");
            Meter_Blindleistung_VAr    = typeService.CreateDouble("NUMBER", "Meter Blindleistung [VAr]", 0.0, "VAr");
            Meter_Blindleistung_L1_VAr = typeService.CreateDouble("NUMBER", "Meter Blindleistung L1 [VAr]", 0.0, "VAr");
            Meter_Blindleistung_L2_VAr = typeService.CreateDouble("NUMBER", "Meter Blindleistung L2 [VAr]", 0.0, "VAr");
            Meter_Blindleistung_L3_VAr = typeService.CreateDouble("NUMBER", "Meter Blindleistung L3 [VAr]", 0.0, "VAr");
            Meter_Leistungsfaktor      = typeService.CreateDouble("NUMBER", "Meter Leistungsfaktor", 0.0, "");
            Meter_Leistungsfaktor_L1   = typeService.CreateDouble("NUMBER", "Meter Leistungsfaktor L1", 0.0, "");
            Meter_Leistungsfaktor_L2   = typeService.CreateDouble("NUMBER", "Meter Leistungsfaktor L2", 0.0, "");
            Meter_Leistungsfaktor_L3   = typeService.CreateDouble("NUMBER", "Meter Leistungsfaktor L3", 0.0, "");

            // Aus der Meter-Wirkleistung abgeleitet (siehe LeseSmartMeter)
            Netz_Bezug_W        = typeService.CreateDouble("NUMBER", "Netz Bezug [W]", 0.0, "W");
            Netz_Einspeisung_W  = typeService.CreateDouble("NUMBER", "Netz Einspeisung [W]", 0.0, "W");
            Netz_Energie_Bezug_Wh     = typeService.CreateDouble("NUMBER", "Netz Energie Bezug [Wh]", 0.0, "Wh");
            Netz_Energie_Einsp_Wh     = typeService.CreateDouble("NUMBER", "Netz Energie Einspeisung [Wh]", 0.0, "Wh");

            Hausverbrauch_W     = typeService.CreateDouble("NUMBER", "Hausverbrauch [W]", 0.0, "W");

            // Verbunden and Fehler reflect only the inverter connection. Meter problems are
            // reported through Meter_Fehler and Meter_Debug.
            Verbunden           = typeService.CreateBool("BINARY", "Verbunden", false);
            Fehler              = typeService.CreateBool("BINARY", "Kommunikationsfehler", false);
            Meter_Fehler        = typeService.CreateBool("BINARY", "Smart Meter Fehler", false);

            WR_Debug            = typeService.CreateString("STRING", "WR Debug", "");
            Meter_Debug         = typeService.CreateString("STRING", "Smart Meter Debug", "");

            // Lizenz
            LizenzGueltig = typeService.CreateBool("BINARY", "Lizenz gültig", false);

            // Zur Diagnose (MAC/Lizenz-Status in Logic sichtbar)
            MacAdresse   = typeService.CreateString("STRING", "MAC-Adresse", "");
            LizenzStatus = typeService.CreateString("STRING", "Lizenz-Status", "");

            // Filled once at construction, so the MAC address is visible before any trigger. The
            // waiting text in LizenzStatus is replaced on the first Execute.
            MacAdresse.Value = LicenseVerifier.GetMacAddress();
            LizenzStatus.Value = "Warte auf Lizenzschlüssel...";
        }

        // ================================ Parameter =============================================
        [Parameter(DisplayOrder = 1, IsDefaultShown = true)]
        public StringValueObject IPAdresse { get; private set; }

        [Parameter(DisplayOrder = 2, IsDefaultShown = true)]
        public IntValueObject Port { get; private set; }

        [Parameter(DisplayOrder = 3, IsDefaultShown = true)]
        public IntValueObject WR_SlaveID { get; private set; }

        [Parameter(DisplayOrder = 4, IsDefaultShown = true)]
        public EnumValueObject SmartMeterTyp { get; private set; }

        [Parameter(DisplayOrder = 5, IsDefaultShown = true)]
        public IntValueObject Meter_SlaveID { get; private set; }

        [Parameter(DisplayOrder = 6, IsDefaultShown = false)]
        public IntValueObject Timeout_ms { get; private set; }

        // ================================ Eingänge =============================================
        [Input(DisplayOrder = 7, IsDefaultShown = true)]
        public BoolValueObject Trigger { get; private set; }

        [Input(DisplayOrder = 8, IsDefaultShown = true, IsInput = false)]
        public StringValueObject LizenzKey { get; private set; }

        // ================================ Ausgänge =============================================

        // Wechselrichter AC / Leistung
        [Output(DisplayOrder = 10, IsDefaultShown = true)]
        public DoubleValueObject WR_AC_Leistung_W { get; private set; }

        [Output(DisplayOrder = 11, IsDefaultShown = true)]
        public DoubleValueObject WR_AC_Frequenz_Hz { get; private set; }

        [Output(DisplayOrder = 12, IsDefaultShown = true)]
        public DoubleValueObject WR_AC_Scheinleistung_VA { get; private set; }

        [Output(DisplayOrder = 13, IsDefaultShown = true)]
        public DoubleValueObject WR_AC_Blindleistung_VAr { get; private set; }

        // Wechselrichter AC Ströme
        [Output(DisplayOrder = 14, IsDefaultShown = true)]
        public DoubleValueObject WR_AC_Strom_Gesamt_A { get; private set; }

        [Output(DisplayOrder = 15, IsDefaultShown = true)]
        public DoubleValueObject WR_AC_Strom_L1_A { get; private set; }

        [Output(DisplayOrder = 16, IsDefaultShown = true)]
        public DoubleValueObject WR_AC_Strom_L2_A { get; private set; }

        [Output(DisplayOrder = 17, IsDefaultShown = true)]
        public DoubleValueObject WR_AC_Strom_L3_A { get; private set; }

        // Wechselrichter AC Spannungen Phase-Neutral
        [Output(DisplayOrder = 18, IsDefaultShown = true)]
        public DoubleValueObject WR_AC_Spannung_L1N_V { get; private set; }

        [Output(DisplayOrder = 19, IsDefaultShown = true)]
        public DoubleValueObject WR_AC_Spannung_L2N_V { get; private set; }

        [Output(DisplayOrder = 20, IsDefaultShown = true)]
        public DoubleValueObject WR_AC_Spannung_L3N_V { get; private set; }

        // Wechselrichter AC Spannungen Phase-Phase
        [Output(DisplayOrder = 21, IsDefaultShown = false)]
        public DoubleValueObject WR_AC_Spannung_L1L2_V { get; private set; }

        [Output(DisplayOrder = 22, IsDefaultShown = false)]
        public DoubleValueObject WR_AC_Spannung_L2L3_V { get; private set; }

        [Output(DisplayOrder = 23, IsDefaultShown = false)]
        public DoubleValueObject WR_AC_Spannung_L1L3_V { get; private set; }

        [Output(DisplayOrder = 24, IsDefaultShown = true)]
        public DoubleValueObject WR_AC_Energie_Gesamt_Wh { get; private set; }

        // Wechselrichter DC
        [Output(DisplayOrder = 30, IsDefaultShown = false)]
        public DoubleValueObject WR_DC1_Leistung_W { get; private set; }

        [Output(DisplayOrder = 31, IsDefaultShown = false)]
        public DoubleValueObject WR_DC2_Leistung_W { get; private set; }

        [Output(DisplayOrder = 32, IsDefaultShown = false)]
        public DoubleValueObject WR_DC3_Leistung_W { get; private set; }

        [Output(DisplayOrder = 33, IsDefaultShown = false)]
        public DoubleValueObject WR_DC4_Leistung_W { get; private set; }

        [Output(DisplayOrder = 34, IsDefaultShown = false)]
        public DoubleValueObject WR_DC1_Spannung_V { get; private set; }

        [Output(DisplayOrder = 35, IsDefaultShown = false)]
        public DoubleValueObject WR_DC2_Spannung_V { get; private set; }

        [Output(DisplayOrder = 36, IsDefaultShown = false)]
        public DoubleValueObject WR_DC3_Spannung_V { get; private set; }

        [Output(DisplayOrder = 37, IsDefaultShown = false)]
        public DoubleValueObject WR_DC4_Spannung_V { get; private set; }

        [Output(DisplayOrder = 38, IsDefaultShown = false)]
        public DoubleValueObject WR_DC1_Strom_A { get; private set; }

        [Output(DisplayOrder = 39, IsDefaultShown = false)]
        public DoubleValueObject WR_DC2_Strom_A { get; private set; }

        [Output(DisplayOrder = 40, IsDefaultShown = false)]
        public DoubleValueObject WR_DC3_Strom_A { get; private set; }

        [Output(DisplayOrder = 41, IsDefaultShown = false)]
        public DoubleValueObject WR_DC4_Strom_A { get; private set; }

        [Output(DisplayOrder = 45, IsDefaultShown = true)]
        public IntValueObject WR_Status { get; private set; }

        [Output(DisplayOrder = 46, IsDefaultShown = true)]
        public DoubleValueObject WR_Temperatur_C { get; private set; }

        [Output(DisplayOrder = 47, IsDefaultShown = true)]
        public DoubleValueObject WR_Isolation_MOhm { get; private set; }

        // Batteriespeicher
        [Output(DisplayOrder = 50, IsDefaultShown = true)]
        public DoubleValueObject Batt_SOC_Prozent { get; private set; }

        [Output(DisplayOrder = 51, IsDefaultShown = true)]
        public DoubleValueObject Batt_Leistung_W { get; private set; }

        [Output(DisplayOrder = 52, IsDefaultShown = true)]
        public DoubleValueObject Batt_Laden_W { get; private set; }

        [Output(DisplayOrder = 53, IsDefaultShown = true)]
        public DoubleValueObject Batt_Entladen_W { get; private set; }

        [Output(DisplayOrder = 54, IsDefaultShown = false)]
        public DoubleValueObject Batt_Spannung_V { get; private set; }

        [Output(DisplayOrder = 55, IsDefaultShown = false)]
        public IntValueObject Batt_Status { get; private set; }

        [Output(DisplayOrder = 56, IsDefaultShown = true)]
        public BoolValueObject Batt_Vorhanden { get; private set; }

        // Smart Meter
        [Output(DisplayOrder = 60, IsDefaultShown = true)]
        public DoubleValueObject Meter_Leistung_W { get; private set; }

        [Output(DisplayOrder = 61, IsDefaultShown = true)]
        public DoubleValueObject Meter_Leistung_L1_W { get; private set; }

        [Output(DisplayOrder = 62, IsDefaultShown = true)]
        public DoubleValueObject Meter_Leistung_L2_W { get; private set; }

        [Output(DisplayOrder = 63, IsDefaultShown = true)]
        public DoubleValueObject Meter_Leistung_L3_W { get; private set; }

        [Output(DisplayOrder = 64, IsDefaultShown = true)]
        public DoubleValueObject Meter_Frequenz_Hz { get; private set; }

        [Output(DisplayOrder = 65, IsDefaultShown = true)]
        public DoubleValueObject Meter_Strom_Gesamt_A { get; private set; }

        [Output(DisplayOrder = 66, IsDefaultShown = true)]
        public DoubleValueObject Meter_Strom_L1_A { get; private set; }

        [Output(DisplayOrder = 67, IsDefaultShown = true)]
        public DoubleValueObject Meter_Strom_L2_A { get; private set; }

        [Output(DisplayOrder = 68, IsDefaultShown = true)]
        public DoubleValueObject Meter_Strom_L3_A { get; private set; }

        [Output(DisplayOrder = 69, IsDefaultShown = true)]
        public DoubleValueObject Meter_Spannung_L1_V { get; private set; }

        [Output(DisplayOrder = 70, IsDefaultShown = true)]
        public DoubleValueObject Meter_Spannung_L2_V { get; private set; }

        [Output(DisplayOrder = 71, IsDefaultShown = true)]
        public DoubleValueObject Meter_Spannung_L3_V { get; private set; }

        [Output(DisplayOrder = 72, IsDefaultShown = true)]
        public DoubleValueObject Meter_Scheinleistung_VA { get; private set; }

        [Output(DisplayOrder = 73, IsDefaultShown = false)]
        public DoubleValueObject Meter_Scheinleistung_L1_VA { get; private set; }

        [Output(DisplayOrder = 74, IsDefaultShown = false)]
        public DoubleValueObject Meter_Scheinleistung_L2_VA { get; private set; }

        [Output(DisplayOrder = 75, IsDefaultShown = false)]
        public DoubleValueObject Meter_Scheinleistung_L3_VA { get; private set; }

        [Output(DisplayOrder = 76, IsDefaultShown = true)]
        public DoubleValueObject Meter_Blindleistung_VAr { get; private set; }

        [Output(DisplayOrder = 77, IsDefaultShown = false)]
        public DoubleValueObject Meter_Blindleistung_L1_VAr { get; private set; }

        [Output(DisplayOrder = 78, IsDefaultShown = false)]
        public DoubleValueObject Meter_Blindleistung_L2_VAr { get; private set; }

        [Output(DisplayOrder = 79, IsDefaultShown = false)]
        public DoubleValueObject Meter_Blindleistung_L3_VAr { get; private set; }

        [Output(DisplayOrder = 80, IsDefaultShown = true)]
        public DoubleValueObject Meter_Leistungsfaktor { get; private set; }

        [Output(DisplayOrder = 81, IsDefaultShown = false)]
        public DoubleValueObject Meter_Leistungsfaktor_L1 { get; private set; }

        [Output(DisplayOrder = 82, IsDefaultShown = false)]
        public DoubleValueObject Meter_Leistungsfaktor_L2 { get; private set; }

        [Output(DisplayOrder = 83, IsDefaultShown = false)]
        public DoubleValueObject Meter_Leistungsfaktor_L3 { get; private set; }

        // Aus der Meter-Wirkleistung abgeleitet (+Bezug / -Einspeisung)
        [Output(DisplayOrder = 85, IsDefaultShown = true)]
        public DoubleValueObject Netz_Bezug_W { get; private set; }

        [Output(DisplayOrder = 86, IsDefaultShown = true)]
        public DoubleValueObject Netz_Einspeisung_W { get; private set; }

        [Output(DisplayOrder = 87, IsDefaultShown = true)]
        public DoubleValueObject Netz_Energie_Bezug_Wh { get; private set; }

        [Output(DisplayOrder = 88, IsDefaultShown = true)]
        public DoubleValueObject Netz_Energie_Einsp_Wh { get; private set; }

        [Output(DisplayOrder = 90, IsDefaultShown = true)]
        public DoubleValueObject Hausverbrauch_W { get; private set; }

        [Output(DisplayOrder = 95, IsDefaultShown = true)]
        public BoolValueObject Verbunden { get; private set; }

        [Output(DisplayOrder = 96, IsDefaultShown = true)]
        public BoolValueObject Fehler { get; private set; }

        [Output(DisplayOrder = 97, IsDefaultShown = true)]
        public BoolValueObject Meter_Fehler { get; private set; }

        [Output(DisplayOrder = 98, IsDefaultShown = false)]
        public StringValueObject WR_Debug { get; private set; }

        [Output(DisplayOrder = 99, IsDefaultShown = false)]
        public StringValueObject Meter_Debug { get; private set; }

        [Output(DisplayOrder = 100, IsDefaultShown = true)]
        public BoolValueObject LizenzGueltig { get; private set; }

        [Output(DisplayOrder = 101, IsDefaultShown = true)]
        public StringValueObject MacAdresse { get; private set; }

        [Output(DisplayOrder = 102, IsDefaultShown = true)]
        public StringValueObject LizenzStatus { get; private set; }

        // ====================================================================================
        public override void Execute()
        {
            // ---------- Lizenzpruefung ----------
            // Neu pruefen: a) beim Start einmalig, b) nur bei geaendertem Lizenz-Schluessel.
            // Nicht bei jedem Triggern (Einsparung CPU-Zeit).
            // Ausnahme: Key vorhanden, aber (noch) nicht gueltig -> alle LIZENZ_RETRY_SEK wiederholen,
            // falls der Lizenz-Entschlüsseler beim allerersten Lauf noch nicht bereit war.
            bool hatKey = LizenzKey.HasValue && !String.IsNullOrWhiteSpace(LizenzKey.Value);
            // A retry applies only while a non-blank key exists and has not verified. For example,
            // a key rejected at one check is tried again on the first Execute at least 60 s later;
            // an Execute 59 s later skips the check.
            bool bereitFuerRetry = !_keyGueltig && hatKey
                && (DateTime.Now - _letzteLizenzPruefung).TotalSeconds >= LIZENZ_RETRY_SEK;
            // WasSet catches a changed key. _lizenzNochNiePrueft forces one verification on the
            // first Execute even if the key was never set. The retry flag covers a verifier that
            // failed at first.
            if (LizenzKey.WasSet || _lizenzNochNiePrueft || bereitFuerRetry)
            {
                // Both flags are updated before verification. If VerifyLicenseKey throws, the next
                // attempt is still delayed by the retry interval instead of repeating on every
                // call.
                _lizenzNochNiePrueft = false;
                _letzteLizenzPruefung = DateTime.Now;
                string key = LizenzKey.HasValue ? LizenzKey.Value : "";
                // An absent key is passed as an empty string. The result stays cached in
                // _keyGueltig until one of the three conditions above triggers a new check.
                _keyGueltig = LicenseVerifier.VerifyLicenseKey(key);
            }

            // Called on every Execute, even with a valid key. This means the trial start is
            // recorded on the very first run no matter how licensing turns out.
            bool imTestzeitraum = IstImTestzeitraum();
            _isLicensed = _keyGueltig || imTestzeitraum;
            LizenzGueltig.Value = _isLicensed;

            // Aussagekräftiger Status-Text - Key leer/ungültig vs. Testzeitraum abgelaufen
            if (_keyGueltig)
            {
                LizenzStatus.Value = "Lizenz gültig";
            }
            else if (imTestzeitraum)
            {
                // The remaining hours round up: 2.5 h elapsed gives ceil(12 - 2.5) = ceil(9.5) =
                // 10 h. The clamp keeps the text from ever showing a negative number.
                int verbleib = (int)Math.Ceiling(TRIAL_STUNDEN - (DateTime.Now - _ersterStart).TotalHours);
                if (verbleib < 0) verbleib = 0;
                LizenzStatus.Value = "Testzeitraum – noch " + verbleib + " h";
            }
            else
            {
                // Separates a missing key from a rejected one, so the status text tells the user
                // whether to enter a key or to check it.
                bool leer = String.IsNullOrWhiteSpace(LizenzKey.HasValue ? LizenzKey.Value : "");
                if (leer)
                    LizenzStatus.Value = "Testzeitraum abgelaufen – Lizenzschlüssel erforderlich";
                else
                    LizenzStatus.Value = "Ungültige Lizenz";
            }

            // This return comes before the trigger check, so outputs are cleared on every Execute
            // while unlicensed, not only on triggers. ResetWRAusgaenge also clears the DC, battery
            // and meter outputs.
            if (!_isLicensed)
            {
                Verbunden.Value = false;
                Fehler.Value = false;
                WR_Debug.Value = LizenzStatus.Value;
                Meter_Debug.Value = "";
                ResetWRAusgaenge();
                return;
            }

            // The trigger must have been set in this call, must carry a value and must be true.
            // Repeated true values are read only when the platform marks them as set again.
            if (!(Trigger.WasSet && Trigger.HasValue && Trigger.Value))
                return;

            // When the meter is disabled, its flags and outputs are cleared here on each trigger.
            // This includes Hausverbrauch_W, so stale meter data never remains.
            bool meterAktiv = SmartMeterTyp.HasValue && SmartMeterTyp.Value == METER_JA;
            if (meterAktiv) LeseSmartMeter(); else { Meter_Fehler.Value = false; Meter_Debug.Value = ""; ResetSmartMeterAusgaenge(); }
            // Runs after the meter read so that the house consumption can combine the inverter
            // power with the Netz_* values just written. meterAktiv tells it whether those values
            // may be used.
            LeseWechselrichter(meterAktiv);
        }

        // ====================================================================================
        // Testzeitraum: Start beim ersten Licensed-Check, über Persist-Schlüssel
        // "ErsterStart" über Neustarts hinweg erhalten
        // ====================================================================================
        private bool IstImTestzeitraum()
        {
            // Loads the start time lazily on the first call. This keeps the persistence access out
            // of the constructor and off every later Execute.
            if (!_ersterStartGeladen)
            {
                // GetPersistString returns "" both for a missing entry and for a communication
                // error, and both start a new trial below.
                string s = GetPersistString("ErsterStart");
                DateTime t;
                // A missing or unparsable stored value starts the trial now. The "o" format writes
                // a round-trip ISO 8601 string, which TryParse with RoundtripKind reads back with
                // its DateTimeKind preserved.
                if (String.IsNullOrEmpty(s)
                    || !DateTime.TryParse(s, CultureInfo.InvariantCulture,
                                          DateTimeStyles.RoundtripKind, out t))
                {
                    // The new start time is written immediately, so later restarts find it and
                    // continue the same trial instead of starting a fresh one.
                    t = DateTime.Now;
                    SetPersistString("ErsterStart", t.ToString("o"));
                }
                // From here on, the in-memory value is authoritative for this instance, even if
                // the persisted write failed.
                _ersterStart = t;
                _ersterStartGeladen = true;
            }

            // The comparison is strict, so at exactly 12.0 h elapsed the trial has ended.
            return (DateTime.Now - _ersterStart).TotalHours < TRIAL_STUNDEN;
        }

        /// <summary>
        /// Maps a null result and a CommunicationException to "", so callers treat both as "nothing
        /// stored". Other exception types are not caught and propagate to the caller.
        /// </summary>
        private string GetPersistString(string key)
        {
            try
            {
                string result = _persistenceService.GetValue(this, key);
                return result ?? "";
            }
            catch (CommunicationException)
            {
                return "";
            }
        }

        /// <summary>
        /// A null value is stored as "". A CommunicationException is swallowed, so the start time
        /// then exists only in memory, and a later load that finds no value starts a new trial.
        /// </summary>
        private void SetPersistString(string key, string value)
        {
            try
            {
                _persistenceService.SetValue(this, key, value ?? "");
            }
            catch (CommunicationException)
            {
                // ignorieren - im Zweifel beim Testzeitraum bleiben
            }
        }

        // ====================================================================================
        private void LeseSmartMeter()
        {
            // Each call creates a new client, and the finally block disconnects it, so no
            // connection is kept open between triggers.
            ModbusClient client = new ModbusClient();
            try
            {
                // The cast to byte does not lose data because the parameter is limited to 1..247.
                client.UnitIdentifier = (byte)Meter_SlaveID.Value;
                client.ConnectionTimeout = Timeout_ms.HasValue ? Timeout_ms.Value : 10000;
                client.Connect(IPAdresse.Value, Port.Value);
                if (!client.Connected) { MeterFehler("Connect() fehlgeschlagen"); return; }

                // Scans only when no map is cached. A null left by an earlier error also forces a
                // new scan.
                if (_meterModelle == null || _meterModelle.Count == 0)
                    _meterModelle = ScanneModelle(client);
                // An empty map after the scan means either that no SunSpec marker was found or
                // that a read failed. Either case is counted as a meter failure.
                if (_meterModelle.Count == 0) { MeterFehler("Keine SunSpec-Kennung am Zaehler gefunden"); return; }

                // 211/212/213 = Float, 201/202/203 = Integer+Skalenfaktor
                int modell = ErstesVorhandenes(_meterModelle, 213, 212, 211);
                // The float models are tried in the order 213, 212, 211, and the first one present
                // is used. Only if none is present does the code check for the integer variants,
                // so it can give a more specific message.
                if (modell == 0)
                {
                    int alt = ErstesVorhandenes(_meterModelle, 203, 202, 201);
                    if (alt != 0)
                        MeterFehler("SunSpec-Typ ist int+SF (Modell " + alt +
                            "). Im Wechselrichter auf float umstellen.");
                    else
                        MeterFehler("Kein Zaehler-Modell gefunden. Modelle: " + ModellListe(_meterModelle));
                    // Clearing the map forces a rescan on the next trigger, so a change of the
                    // meter's SunSpec type to float is picked up without a restart.
                    _meterModelle = null;   // beim nächsten Trigger neu scannen
                    return;
                }

                // id is the standard (1-based) address of the model's ID register. Subtracting 1
                // gives EasyModbus's 0-based address, so r[0] is the model ID, r[1] the block
                // length and r[2] the first data value.
                int id = _meterModelle[modell];
                int[] r = client.ReadHoldingRegisters(id - 1, 100);

                // Success is recorded before decoding. An exception thrown further down still
                // reaches the catch, which sets the error flag again and increments the counter.
                Meter_Fehler.Value = false;
                Meter_Debug.Value = "OK (Modell " + modell + " ab Register " + id + ")";
                _meterFehlerZaehler = 0;

                // SafeRound turns NaN and infinite floats into 0. Currents are rounded to 2
                // decimals, voltages to 1, powers to whole numbers and power factors to 3.
                Meter_Strom_Gesamt_A.Value = SafeRound(ToFloat(r, M_A),     2);
                Meter_Strom_L1_A.Value     = SafeRound(ToFloat(r, M_APHA),  2);
                Meter_Strom_L2_A.Value     = SafeRound(ToFloat(r, M_APHB),  2);
                Meter_Strom_L3_A.Value     = SafeRound(ToFloat(r, M_APHC),  2);

                Meter_Spannung_L1_V.Value  = SafeRound(ToFloat(r, M_PHVA),  1);
                Meter_Spannung_L2_V.Value  = SafeRound(ToFloat(r, M_PHVB),  1);
                Meter_Spannung_L3_V.Value  = SafeRound(ToFloat(r, M_PHVC),  1);

                Meter_Frequenz_Hz.Value    = SafeRound(ToFloat(r, M_HZ),    2);

                Meter_Scheinleistung_VA.Value    = SafeRound(ToFloat(r, M_VA),     0);
                Meter_Scheinleistung_L1_VA.Value = SafeRound(ToFloat(r, M_VAPHA),  0);
                Meter_Scheinleistung_L2_VA.Value = SafeRound(ToFloat(r, M_VAPHB),  0);
                Meter_Scheinleistung_L3_VA.Value = SafeRound(ToFloat(r, M_VAPHC),  0);

                Meter_Blindleistung_VAr.Value    = SafeRound(ToFloat(r, M_VAR),    0);
                Meter_Blindleistung_L1_VAr.Value = SafeRound(ToFloat(r, M_VARPHA), 0);
                Meter_Blindleistung_L2_VAr.Value = SafeRound(ToFloat(r, M_VARPHB), 0);
                Meter_Blindleistung_L3_VAr.Value = SafeRound(ToFloat(r, M_VARPHC), 0);

                Meter_Leistungsfaktor.Value    = SafeRound(ToFloat(r, M_PF),     3);
                Meter_Leistungsfaktor_L1.Value = SafeRound(ToFloat(r, M_PFPHA),  3);
                Meter_Leistungsfaktor_L2.Value = SafeRound(ToFloat(r, M_PFPHB),  3);
                Meter_Leistungsfaktor_L3.Value = SafeRound(ToFloat(r, M_PFPHC),  3);

                float p = ToFloat(r, M_W);
                // The total power is used only if it is finite and its magnitude is below 1e8 W.
                // Otherwise Meter_Leistung_W, Netz_Bezug_W and Netz_Einspeisung_W keep their
                // previous values.
                if (IstGueltig(p, 100000000f))
                {
                    Meter_Leistung_W.Value = Math.Round(p, 0);
                    // + = Bezug, - = Einspeisung
                    Netz_Bezug_W.Value       = p > 0f ?  Math.Round(p, 0) : 0.0;
                    // The sign is split into two non-negative outputs. For example, p = -1500
                    // gives Bezug 0 and Einspeisung 1500, and p = 800 gives Bezug 800 and
                    // Einspeisung 0.
                    Netz_Einspeisung_W.Value = p < 0f ? Math.Round(-p, 0) : 0.0;
                }
                Meter_Leistung_L1_W.Value = SafeRound(ToFloat(r, M_WPHA), 0);
                Meter_Leistung_L2_W.Value = SafeRound(ToFloat(r, M_WPHB), 0);
                Meter_Leistung_L3_W.Value = SafeRound(ToFloat(r, M_WPHC), 0);

                // Energiezaehler (float32)
                float eIn  = ToFloat(r, M_WHEXP);
                float eOut = ToFloat(r, M_WHIMP);
                // NaN or negative counter readings are skipped, leaving the previous totals. The
                // exported-energy register feeds Netz_Energie_Einsp_Wh and the imported-energy
                // register feeds Netz_Energie_Bezug_Wh.
                if (!float.IsNaN(eIn)  && eIn  >= 0) Netz_Energie_Einsp_Wh.Value = Math.Round(eIn, 0);
                if (!float.IsNaN(eOut) && eOut >= 0) Netz_Energie_Bezug_Wh.Value = Math.Round(eOut, 0);
            }
            catch (Exception ex)
            {
                // Any exception, such as a connect or read timeout, drops the cached map and
                // counts one failure, like the explicit error paths above.
                _meterModelle = null;   // beim nächsten Trigger neu scannen
                MeterFehler(ex.Message);
            }
            finally { try { if (client.Connected) client.Disconnect(); } catch { } }
        }

        /// <summary>
        /// Shared by every meter error path. It sets the flag and message at once, but it clears
        /// the values only once the consecutive-failure counter reaches FEHLER_SCHWELLE.
        /// </summary>
        private void MeterFehler(string meldung)
        {
            Meter_Fehler.Value = true;
            Meter_Debug.Value = meldung;
            _meterFehlerZaehler++;
            if (_meterFehlerZaehler >= FEHLER_SCHWELLE)
            {
                ResetSmartMeterAusgaenge();
            }
        }

        // ====================================================================================
        private void LeseWechselrichter(bool meterAktiv)
        {
            // Mirrors LeseSmartMeter: it uses a new client per call, addressed with the inverter's
            // unit ID, and disconnects it in finally.
            ModbusClient client = new ModbusClient();
            try
            {
                client.UnitIdentifier = (byte)WR_SlaveID.Value;
                client.ConnectionTimeout = Timeout_ms.HasValue ? Timeout_ms.Value : 10000;
                client.Connect(IPAdresse.Value, Port.Value);
                if (!client.Connected) { WRFehler("Connect() fehlgeschlagen"); return; }

                // The map is scanned once and then reused. It also gives the optional MPPT, status
                // and storage blocks, so their presence is known without further scans.
                if (_wrModelle == null || _wrModelle.Count == 0)
                    _wrModelle = ScanneModelle(client);
                // An empty map usually means no SunSpec marker was found at the expected address,
                // which is what the message hints at.
                if (_wrModelle.Count == 0) { WRFehler("Keine SunSpec-Kennung gefunden. Modbus TCP aktiv?"); return; }

                // 111/112/113 = Float
                int iid = ErstesVorhandenes(_wrModelle, MDL_INV_FLOAT_3PH, MDL_INV_FLOAT_2PH, MDL_INV_FLOAT_1PH);
                // Only the float inverter models are decoded. A device exposing only the integer
                // models is reported by its model number, so the user knows which setting to
                // change.
                if (iid == 0)
                {
                    int intId = ErstesVorhandenes(_wrModelle, MDL_INV_INT_3PH, MDL_INV_INT_2PH, MDL_INV_INT_1PH);
                    // The map is cleared before the error is reported, so the next trigger
                    // rescans, for example after the inverter has been switched to float.
                    _wrModelle = null;
                    if (intId != 0)
                        WRFehler("SunSpec-Typ ist int+SF (Modell " + intId +
                            "). Unter Kommunikation - Modbus auf float umstellen.");
                    else
                        WRFehler("Kein Wechselrichter-Modell gefunden.");
                    return;
                }

                // The connection is marked good as soon as a float model is found, before the data
                // reads. An exception in the reads below sets these flags back through WRFehler.
                Verbunden.Value = true;
                Fehler.Value = false;
                _wrFehlerZaehler = 0;

                // ---- Inverter-Modell (Startregister = ID + 1) ----
                LeseInverterModell(client, _wrModelle[iid]);

                // ---- MPPT (160) - DC-Eingänge ----
                bool storageVorhanden = _wrModelle.ContainsKey(MDL_STORAGE);
                bool dcMppt = false;
                // Cleared in each cycle, so the debug text shows only MPPT information from this
                // read.
                _mpptInfo = "";
                if (_wrModelle.ContainsKey(MDL_MPPT))
                {
                    // The storage flag lets LeseMpptModell fall back to detecting the battery
                    // entries by position when their ID strings are not recognisable.
                    dcMppt = LeseMpptModell(client, _wrModelle[MDL_MPPT], storageVorhanden);
                }
                else ResetDcAusgaenge();

                // ---- Isolation im Status-Modell (122) ----
                if (_wrModelle.ContainsKey(MDL_STATUS))
                    LeseIsolation(client, _wrModelle[MDL_STATUS]);

                // ---- Batteriespeicher ----
                bool dcStorage = false;
                // The storage model is read only if the scan listed it. Its SOC and charge status
                // complement the power values taken from the MPPT entries.
                if (storageVorhanden)
                {
                    dcStorage = LeseStorageModell(client, _wrModelle[MDL_STORAGE]);
                }
                // True if the MPPT model contained charge or discharge entries, or if the storage
                // model read succeeded. LeseStorageModell returns true for any successful read,
                // whatever the values were.
                Batt_Vorhanden.Value = dcMppt || dcStorage;
                // With no battery detected, all battery outputs are zeroed, so values from an
                // earlier configuration do not linger.
                if (!Batt_Vorhanden.Value) ResetBatterieAusgaenge();

                // Lists the model IDs found plus the MPPT summary, which helps diagnose why DC or
                // battery outputs stay at 0.
                WR_Debug.Value = "OK | Modelle: " + ModellListe(_wrModelle) +
                    (String.IsNullOrEmpty(_mpptInfo) ? "" : " | MPPT " + _mpptInfo);

                // ---- Hausverbrauch = WR-AC-Leistung + Bezug - Einspeisung,
                // nur wenn der Smart Meter fehlerfrei gelesen wurde
                if (meterAktiv && !Meter_Fehler.Value)
                {
                    // Computed only when the meter is enabled and its last read succeeded.
                    // Otherwise Hausverbrauch_W keeps what it held; ResetSmartMeterAusgaenge
                    // zeroes it when the meter is off or has failed repeatedly.
                    double wr  = WR_AC_Leistung_W.Value;
                    double bez = Netz_Bezug_W.Value;
                    double ein = Netz_Einspeisung_W.Value;
                    // Example: inverter 3000 W, Bezug 0 W and Einspeisung 1200 W give 1800 W.
                    // Math.Max clamps a negative sum, for instance from readings taken at slightly
                    // different moments, to 0.
                    Hausverbrauch_W.Value = Math.Round(Math.Max(0.0, wr + bez - ein), 0);
                }
            }
            catch (Exception ex)
            {
                // Any exception drops the cached map, so the next trigger rescans the chain before
                // reading again.
                _wrModelle = null;   // beim nächsten Trigger neu scannen
                WRFehler(ex.Message);
            }
            finally
            {
                // Disconnect errors are swallowed, so they cannot overwrite the result already
                // written in this cycle.
                try { if (client.Connected) client.Disconnect(); } catch { }
            }
        }

        /// <summary>
        /// Shared by every inverter error path. Once the threshold is reached, ResetWRAusgaenge
        /// also zeroes the meter, battery and DC outputs, so a failing inverter eventually clears
        /// the meter values as well.
        /// </summary>
        private void WRFehler(string meldung)
        {
            Verbunden.Value = false;
            Fehler.Value = true;
            WR_Debug.Value = meldung;
            _wrFehlerZaehler++;
            if (_wrFehlerZaehler >= FEHLER_SCHWELLE)
            {
                ResetWRAusgaenge();
            }
        }

        private void LeseInverterModell(ModbusClient client, int idReg)
        {
            // idReg is the standard address of the ID register, and the data starts after the ID
            // and length registers at standard idReg + 2, which is 0-based idReg + 1. The 50
            // registers cover offsets 0..49, including the status at 46.
            int[] r = client.ReadHoldingRegisters(idReg + 1, 50);   // 50 Register X 16 Bit
            WR_AC_Strom_Gesamt_A.Value    = SafeRound(ToFloat(r, OFF_A),    2);
            WR_AC_Strom_L1_A.Value        = SafeRound(ToFloat(r, OFF_APHA), 2);
            WR_AC_Strom_L2_A.Value        = SafeRound(ToFloat(r, OFF_APHB), 2);
            WR_AC_Strom_L3_A.Value        = SafeRound(ToFloat(r, OFF_APHC), 2);
            WR_AC_Spannung_L1L2_V.Value   = SafeRound(ToFloat(r, OFF_PPVAB), 1);
            WR_AC_Spannung_L2L3_V.Value   = SafeRound(ToFloat(r, OFF_PPVBC), 1);
            WR_AC_Spannung_L1L3_V.Value   = SafeRound(ToFloat(r, OFF_PPVCA), 1);
            WR_AC_Spannung_L1N_V.Value    = SafeRound(ToFloat(r, OFF_PHVA), 1);
            WR_AC_Spannung_L2N_V.Value    = SafeRound(ToFloat(r, OFF_PHVB), 1);
            WR_AC_Spannung_L3N_V.Value    = SafeRound(ToFloat(r, OFF_PHVC), 1);
            WR_AC_Leistung_W.Value        = SafeRound(ToFloat(r, OFF_W),    0);
            WR_AC_Frequenz_Hz.Value       = SafeRound(ToFloat(r, OFF_HZ),   2);
            WR_AC_Scheinleistung_VA.Value = SafeRound(ToFloat(r, OFF_VA),   0);
            WR_AC_Blindleistung_VAr.Value = SafeRound(ToFloat(r, OFF_VAR),  0);
            WR_AC_Energie_Gesamt_Wh.Value = SafeRound(ToFloat(r, OFF_WH),   0);

            float temp = ToFloat(r, OFF_TMP);
            // NaN or a temperature outside the open range -50..200 °C becomes 0.0 rather than
            // keeping an older value.
            WR_Temperatur_C.Value = (!float.IsNaN(temp) && temp > -50 && temp < 200) ? Math.Round(temp, 1) : 0.0;
            // The status is a plain 16-bit register, not a float, and the mask keeps it in the
            // unsigned range 0..65535.
            WR_Status.Value       = r[OFF_ST] & 0xFFFF;
        }


        // MPPT (160): Skalenfaktoren und Anzahl N aus dem Kopf, danach N Eintraege zu je 20 Registern.
        // Speicher-Eintraege werden ueber die IDStr "StCha"/"StDisCha" erkannt,
        // ersatzweise ueber die Position (letzte zwei Eintraege).
        private bool LeseMpptModell(ModbusClient client, int idReg, bool storageVorhanden)
        {
            // Reads from the ID register itself (0-based idReg - 1) up to, but not including, the
            // first module, so conf[0..9] is exactly the header.
            int[] conf = client.ReadHoldingRegisters(idReg - 1, MPPT_MOD_1);
            int scaleA = ToInt16(conf, MPPT_DCA_SF);
            int scaleV = ToInt16(conf, MPPT_DCV_SF);
            int scaleW = ToInt16(conf, MPPT_DCW_SF);
            // The module count is read unsigned. Values outside 1..16, including 0 and 0xFFFF, set
            // n to 0, so no modules are read and the method reports no battery.
            int n = conf[MPPT_N] & 0xFFFF;
            if (n < 1 || n > 16) n = 0;


            // All four DC outputs are zeroed first, so channels missing in this cycle do not keep
            // earlier values.
            ResetDcAusgaenge();

            // Alle Strukturen einlesen
            List<string> ids = new List<string>();
            List<double> volt = new List<double>();
            List<double> amp = new List<double>();
            List<double> watt = new List<double>();
            // Reads the modules one at a time, so a failing module affects only its own entry.
            for (int e = 1; e <= n; e++)
            {
                // Module e starts at standard address idReg + 10 + (e - 1) * 20. For example, with
                // idReg 1000, module 1 starts at 1010 and module 2 at 1030.
                int off = idReg + MPPT_MOD_1 + (e - 1) * MPPT_MOD_SZ;
                try
                {
                    // A failed module read adds "?" and zeros in the catch below, which keeps ids,
                    // volt, amp and watt aligned by index.
                    int[] mod = client.ReadHoldingRegisters(off - 1, MPPT_MOD_SZ);
                    ids.Add(RegisterZuText(mod, MOD_IDSTR, 8));
                    // DC values are read unsigned and scaled with the shared header factors. For
                    // example, raw 4123 with scaleV -1 gives 412.3 V.
                    volt.Add(ApplySF(mod[MOD_DCV] & 0xFFFF, scaleV));
                    amp.Add(ApplySF(mod[MOD_DCA] & 0xFFFF, scaleA));
                    watt.Add(ApplySF(mod[MOD_DCW] & 0xFFFF, scaleW));
                }
                catch { ids.Add("?"); volt.Add(0); amp.Add(0); watt.Add(0); }
            }

            // Speicher-Eintraege anhand der IDStr identifizieren
            int count = ids.Count;
            // -1 means "not found". These indices drive both the skipping of PV outputs and the
            // battery values below.
            int swI = -1, swO = -1;   // StCha / StDisCha
            for (int e = 0; e < count; e++)
            {
                // If several entries match, the last one wins. An entry containing StDisCha is
                // taken as discharge and is never also counted as charge.
                if (ids[e].IndexOf("StDisCha", StringComparison.OrdinalIgnoreCase) >= 0) swO = e;
                else if (ids[e].IndexOf("StCha", StringComparison.OrdinalIgnoreCase) >= 0) swI = e;
            }
            bool haveSt = (swI >= 0 || swO >= 0);
            bool hasMppt = false;
            // hasMppt becomes true if any ID contains "MPPT" or "St", ignoring case. Its only role
            // is to block the positional fallback when readable IDs exist.
            for (int e = 0; e < count; e++)
                if (ids[e].IndexOf("MPPT", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    ids[e].IndexOf("St", StringComparison.OrdinalIgnoreCase) >= 0) { hasMppt = true; break; }
            // Ohne erkennbare IDStr: bei vorhandenem Speichermodell die letzten
            // zwei Eintraege als Laden/Entladen werten
            bool posi = false;
            // The positional fallback needs no recognised IDs, a storage model, and at least 3
            // entries, so that one PV entry remains. With 4 entries, the entries at 0-based
            // indices 2 and 3 become charge and discharge.
            if (!haveSt && !hasMppt && storageVorhanden && count >= 3)
            {
                swI = count - 2; swO = count - 1;
                posi = true;
            }

            // MPPT-Eintraege (alle ausser Speicher) bis max. 4 in die Ausgänge uebernehmen
            int mi = 0;
            // Storage entries are skipped and the rest are numbered 1..4 in order. A fifth
            // non-storage entry ends the loop, so any further PV inputs are not shown.
            for (int e = 0; e < count; e++)
            {
                if (e == swI || e == swO) continue;
                mi++;
                if (mi > 4) break;
                SetzeDcAusgang(mi, watt[e], volt[e], amp[e]);
            }

            // Batteriespeicher uebernehmen, falls Speicher-Eintraege gefunden
            bool dcMppt = (swI >= 0 || swO >= 0);
            // The battery power outputs are written only when a charge or discharge entry was
            // found. Otherwise they keep their values, and LeseWechselrichter resets them if no
            // battery is detected at all.
            if (dcMppt)
            {
                double ladung = swI >= 0 ? watt[swI] : 0;
                double entladung = swO >= 0 ? watt[swO] : 0;
                double spannung = 0;
                // If both voltages are positive, the discharge entry's voltage is used because it
                // is assigned last. If neither is positive, the voltage stays 0.
                if (swI >= 0 && volt[swI] > 0) spannung = volt[swI];
                if (swO >= 0 && volt[swO] > 0) spannung = volt[swO];
                Batt_Laden_W.Value = SafeRound(ladung, 0);
                Batt_Entladen_W.Value = SafeRound(entladung, 0);
                // The net battery power is charge minus discharge. For example, 2000 W in and 0 W
                // out give +2000, while 0 W in and 1500 W out give -1500.
                Batt_Leistung_W.Value = SafeRound(ladung - entladung, 0);
                Batt_Spannung_V.Value = SafeRound(spannung, 1);
            }
            // Records n and every ID string read, including "?" for failed modules, for WR_Debug.
            _mpptInfo = "N=" + n + " [" + String.Join("|", ids.ToArray()) + "]";
            if (posi) _mpptInfo += " Batterie ueber Position erkannt";
            else if (!dcMppt && storageVorhanden) _mpptInfo += " kein Batterieblock im MPPT-Modell";
            // This result tells the caller that battery power came from the MPPT model. It does
            // not depend on the storage model having been read.
            return dcMppt;
        }

        // Batteriespeicher-Modell (124): SOC mit Skalenfaktor, Ladestatus ChaSt (1..7)
        private bool LeseStorageModell(ModbusClient client, int idReg)
        {
            try
            {
                // Reading 23 registers from the ID register covers indices 0..22, the last being
                // the SOC scale factor.
                int[] st = client.ReadHoldingRegisters(idReg - 1, 23);
                // Register ab Start+8 = Ladezustand (ChaState)
                int chaState = st[ST_CHASTATE] & 0xFFFF;
                // The scale factor is signed, so a value such as 0xFFFE is decoded as -2.
                int sf = ToInt16(st, ST_CHASTATE_SF);
                // 0xFFFF marks an unimplemented value and is skipped. A SOC outside 0..100 after
                // scaling is also ignored, leaving the previous value. For example, raw 5230 with
                // sf -2 gives 52.3 %.
                if (chaState != 0xFFFF) {
                    double soc = ApplySF(chaState, sf);
                    if (soc >= 0 && soc <= 100) Batt_SOC_Prozent.Value = Math.Round(soc, 1);
                }
                int chaSt = st[ST_CHAST] & 0xFFFF;
                // Only status codes 1..7 are taken. Any other value leaves Batt_Status unchanged.
                if (chaSt >= 1 && chaSt <= 7) Batt_Status.Value = chaSt;
                // Returns true whenever the read succeeded, even if both values were rejected. Any
                // exception returns false and leaves the outputs untouched.
                return true;
            }
            catch { return false; }
        }

        private void LeseIsolation(ModbusClient client, int idReg)
        {
            try
            {
                // Block-Startregister (=idReg) +44 -> Isolationswiderstand, SF im nächsten Register
                int[] ins = client.ReadHoldingRegisters(idReg + STA_RIS - 1, 2);
                // 0xFFFF and 0 are ignored, keeping the previous value, and any exception is
                // swallowed, so a missing isolation reading never marks the inverter as failed.
                int iso = ins[0] & 0xFFFF;
                int sf  = ToInt16(ins, 1);
                // The scaled value is divided by 1,000,000 for the MΩ output. For example, raw 25
                // with sf 5 gives 2,500,000, which is reported as 2.5.
                if (iso != 0xFFFF && iso > 0) WR_Isolation_MOhm.Value = SafeRound(ApplySF(iso, sf) / 1000000.0, 2);
            }
            catch { }
        }

        /// <summary>
        /// This walks the SunSpec chain from the marker and returns model ID → standard address of
        /// its ID register. Any read error returns an empty map, so no partial map is cached.
        /// </summary>
        private static Dictionary<int, int> ScanneModelle(ModbusClient client)
        {
            // A fresh map per call. On any exception it is emptied before it is returned, so
            // callers never cache a partial chain.
            Dictionary<int, int> modelle = new Dictionary<int, int>();
            try
            {
                // 0-based address 40000 is standard address 40001, where the two-register marker
                // sits.
                int[] head = client.ReadHoldingRegisters(40000, 2);
                // Combines the two registers high word first into one 32-bit value for comparison
                // with SUNS_MARKER.
                uint marker = (((uint)head[0] & 0xFFFF) << 16) | ((uint)head[1] & 0xFFFF);
                // A missing marker returns an empty map, which callers report as "no SunSpec
                // identification found".
                if (marker != SUNS_MARKER) return modelle;

                // The first model block's ID register follows directly after the two marker
                // registers.
                int pos = 40003;   // erste Blockkennung
                // At most 30 blocks are followed, which bounds the walk on a malformed or looping
                // chain.
                for (int i = 0; i < 30; i++)
                {
                    int[] blk = client.ReadHoldingRegisters(pos - 1, 2);
                    int id = blk[0] & 0xFFFF;
                    int len = blk[1] & 0xFFFF;
                    // A model ID of 0xFFFF (end marker) or 0 ends the walk.
                    if (id == 0xFFFF || id == 0) break;
                    // Only the first occurrence of a model ID is recorded, so later blocks with
                    // the same ID are never used.
                    if (!modelle.ContainsKey(id)) modelle[id] = pos;
                    // The next block follows the 2 header registers and len data registers. For
                    // example, pos 40003 with len 50 gives 40055.
                    pos = pos + 2 + len;
                    // Stops before the position runs past the upper end of the register range the
                    // scan is meant to cover.
                    if (pos > 49990) break;
                }
            }
            catch { modelle.Clear(); }
            return modelle;
        }

        /// <summary>
        /// Returns the first ID, in argument order, that the map contains, or 0 if none is present.
        /// Callers list their preferred models first. 0 works as "none" because the scan never
        /// records model 0.
        /// </summary>
        private static int ErstesVorhandenes(Dictionary<int, int> modelle, params int[] ids)
        {
            foreach (int id in ids) if (modelle.ContainsKey(id)) return id;
            return 0;
        }

        private static string ModellListe(Dictionary<int, int> modelle)
        {
            // Keys are sorted ascending for a stable debug string. For example, keys 160, 1 and
            // 113 are printed as "1,113,160".
            return String.Join(",", modelle.Keys.OrderBy(x => x).Select(x => x.ToString()).ToArray());
        }

        // ====================================================================================
        private void SetzeDcAusgang(int index, double leistung, double spannung, double strom)
        {
            // An index outside 1..4 is ignored. LeseMpptModell stops before passing more than 4.
            switch (index)
            {
                case 1: WR_DC1_Leistung_W.Value = SafeRound(leistung, 0); WR_DC1_Spannung_V.Value = SafeRound(spannung, 1); WR_DC1_Strom_A.Value = SafeRound(strom, 2); break;
                case 2: WR_DC2_Leistung_W.Value = SafeRound(leistung, 0); WR_DC2_Spannung_V.Value = SafeRound(spannung, 1); WR_DC2_Strom_A.Value = SafeRound(strom, 2); break;
                case 3: WR_DC3_Leistung_W.Value = SafeRound(leistung, 0); WR_DC3_Spannung_V.Value = SafeRound(spannung, 1); WR_DC3_Strom_A.Value = SafeRound(strom, 2); break;
                case 4: WR_DC4_Leistung_W.Value = SafeRound(leistung, 0); WR_DC4_Spannung_V.Value = SafeRound(spannung, 1); WR_DC4_Strom_A.Value = SafeRound(strom, 2); break;
            }
        }

        // ====================================================================================
        private void ResetDcAusgaenge()
        {
            // Zeroes all twelve DC outputs. Called before each MPPT read and whenever no MPPT
            // model is present.
            WR_DC1_Leistung_W.Value = 0; WR_DC2_Leistung_W.Value = 0; WR_DC3_Leistung_W.Value = 0; WR_DC4_Leistung_W.Value = 0;
            WR_DC1_Spannung_V.Value = 0; WR_DC2_Spannung_V.Value = 0; WR_DC3_Spannung_V.Value = 0; WR_DC4_Spannung_V.Value = 0;
            WR_DC1_Strom_A.Value   = 0; WR_DC2_Strom_A.Value   = 0; WR_DC3_Strom_A.Value   = 0; WR_DC4_Strom_A.Value   = 0;
        }

        /// <summary>
        /// Zeroes every inverter output and, through the calls below, the DC, battery and meter
        /// outputs too. This is used both when unlicensed and after repeated inverter failures.
        /// </summary>
        private void ResetWRAusgaenge()
        {
            WR_AC_Leistung_W.Value = 0;
            WR_AC_Frequenz_Hz.Value = 0;
            WR_AC_Scheinleistung_VA.Value = 0;
            WR_AC_Blindleistung_VAr.Value = 0;
            WR_AC_Strom_Gesamt_A.Value = 0;
            WR_AC_Strom_L1_A.Value = 0;
            WR_AC_Strom_L2_A.Value = 0;
            WR_AC_Strom_L3_A.Value = 0;
            WR_AC_Spannung_L1N_V.Value = 0;
            WR_AC_Spannung_L2N_V.Value = 0;
            WR_AC_Spannung_L3N_V.Value = 0;
            WR_AC_Spannung_L1L2_V.Value = 0;
            WR_AC_Spannung_L2L3_V.Value = 0;
            WR_AC_Spannung_L1L3_V.Value = 0;
            WR_AC_Energie_Gesamt_Wh.Value = 0;
            WR_Status.Value = 0;
            WR_Temperatur_C.Value = 0;
            WR_Isolation_MOhm.Value = 0;
            // The DC and battery outputs come from inverter models, so they are cleared together
            // with the AC values.
            ResetDcAusgaenge();
            ResetBatterieAusgaenge();
            // The meter outputs are cleared here as well, which also zeroes the derived grid and
            // house values.
            ResetSmartMeterAusgaenge();
        }
        /// <summary>
        /// Also sets Batt_Vorhanden to false, so the presence flag and the values always reset
        /// together.
        /// </summary>
        private void ResetBatterieAusgaenge()
        {
            Batt_Vorhanden.Value    = false;
            Batt_SOC_Prozent.Value  = 0;
            Batt_Leistung_W.Value   = 0;
            Batt_Laden_W.Value      = 0;
            Batt_Entladen_W.Value   = 0;
            Batt_Spannung_V.Value   = 0;
            Batt_Status.Value       = 0;
        }

        /// <summary>
        /// Also zeroes Hausverbrauch_W, because it is derived from the meter's grid values and
        /// would be meaningless without them.
        /// </summary>
        private void ResetSmartMeterAusgaenge()
        {
            Meter_Leistung_W.Value = 0;
            Meter_Leistung_L1_W.Value = 0;
            Meter_Leistung_L2_W.Value = 0;
            Meter_Leistung_L3_W.Value = 0;
            Meter_Frequenz_Hz.Value = 0;
            Meter_Strom_Gesamt_A.Value = 0;
            Meter_Strom_L1_A.Value = 0;
            Meter_Strom_L2_A.Value = 0;
            Meter_Strom_L3_A.Value = 0;
            Meter_Spannung_L1_V.Value = 0;
            Meter_Spannung_L2_V.Value = 0;
            Meter_Spannung_L3_V.Value = 0;
            Meter_Scheinleistung_VA.Value = 0;
            Meter_Scheinleistung_L1_VA.Value = 0;
            Meter_Scheinleistung_L2_VA.Value = 0;
            Meter_Scheinleistung_L3_VA.Value = 0;
            Meter_Blindleistung_VAr.Value = 0;
            Meter_Blindleistung_L1_VAr.Value = 0;
            Meter_Blindleistung_L2_VAr.Value = 0;
            Meter_Blindleistung_L3_VAr.Value = 0;
            Meter_Leistungsfaktor.Value = 0;
            Meter_Leistungsfaktor_L1.Value = 0;
            Meter_Leistungsfaktor_L2.Value = 0;
            Meter_Leistungsfaktor_L3.Value = 0;
            Netz_Bezug_W.Value = 0;
            Netz_Einspeisung_W.Value = 0;
            Netz_Energie_Bezug_Wh.Value = 0;
            Netz_Energie_Einsp_Wh.Value = 0;
            Hausverbrauch_W.Value = 0;
        }

        // ====================================================================================
        private static bool IstGueltig(float wert, float grenzwert)
        {
            // NaN and infinities fail first, because Math.Abs of an infinity would otherwise just
            // compare as too large.
            if (float.IsNaN(wert) || float.IsInfinity(wert)) return false;
            // The limit is exclusive. For example, with a limit of 1e8, a value of exactly 1e8 is
            // rejected.
            return Math.Abs(wert) < grenzwert;
        }

        /// <summary>
        /// The float overload is used for decoded register values. NaN and infinities, for example
        /// from unimplemented float registers, become 0.
        /// </summary>
        private static double SafeRound(float wert, int nachkommastellen)
        {
            if (float.IsNaN(wert) || float.IsInfinity(wert)) return 0;
            return Math.Round(wert, nachkommastellen);
        }

        /// <summary>
        /// The double overload is used for scaled and derived values such as the MPPT and battery
        /// powers, with the same NaN and infinity handling.
        /// </summary>
        private static double SafeRound(double wert, int nachkommastellen)
        {
            if (double.IsNaN(wert) || double.IsInfinity(wert)) return 0;
            return Math.Round(wert, nachkommastellen);
        }

        /// <summary>
        /// Multiplies by 10 raised to the scale factor. For example, 1234 with -2 gives 12.34, and
        /// with 1 gives 12340.
        /// </summary>
        private static double ApplySF(int rawValue, int scaleFactor)
        {
            return rawValue * Math.Pow(10.0, scaleFactor);
        }

        private static int ToInt16(int[] regs, int offset)
        {
            int val = regs[offset] & 0xFFFF;
            // Reinterprets the low 16 bits as signed. For example, 0xFFFE (65534) becomes -2,
            // while 0x7FFF stays 32767.
            if (val > 32767) val -= 65536;
            return val;
        }

        // float32 aus zwei Registern: erstes Register = hoeherwertiges Wort
        private static float ToFloat(int[] regs, int offset)
        {
            // regs[offset] lands in the upper bytes of the little-endian array.
            int hi = regs[offset];
            int lo = regs[offset + 1];
            // The bytes go lowest first, as BitConverter.ToSingle reads them on a little-endian
            // host. For example, hi 0x4120 and lo 0x0000 decode to 10.0f.
            byte[] b =
            {
                (byte)(lo & 0xFF), (byte)((lo >> 8) & 0xFF),
                (byte)(hi & 0xFF), (byte)((hi >> 8) & 0xFF)
            };
            // Any 32-bit pattern decodes, including NaN for unimplemented registers. SafeRound and
            // IstGueltig filter those values later.
            return BitConverter.ToSingle(b, 0);
        }

        // ASCII-Text aus Registern (2 Zeichen je Register), \0 wird uebersprungen, Ergebnis getrimmt
        private static string RegisterZuText(int[] regs, int offset, int anzahl)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Reads at most anzahl registers and stops early at the end of the array. Each
            // register yields its high byte first, so 0x5374 gives "St".
            for (int i = offset; i < offset + anzahl && i < regs.Length; i++)
            {
                int w = regs[i] & 0xFFFF;
                char hi = (char)((w >> 8) & 0xFF);
                char lo = (char)(w & 0xFF);
                // Null bytes are dropped wherever they occur, not only at the end, so padding
                // never appears inside the ID that LeseMpptModell matches.
                if (hi != '\0') sb.Append(hi);
                if (lo != '\0') sb.Append(lo);
            }
            return sb.ToString().Trim();
        }

        // ====================================================================================
    }
}
