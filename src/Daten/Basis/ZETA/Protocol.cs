using System;

namespace Daten.Basis.ZETA {
    public enum Eingabequelle { Mandant }

    public enum ZeitRecordTyp { Kommen, Gehen }

    public enum EventContext { All }

    /// <summary>
    /// Ein Event, wie es an den Zeta-Server gesendet wird
    /// </summary>
    [Serializable]
    public class Protocol_EVT1 {
        public Guid EventGuid { get; set; }
        public Guid PersonGuid { get; set; }
        public Guid MandantGuid { get; set; }
        public Eingabequelle Eingabequelle { get; set; }
        public ZeitRecordTyp ZeitRecordTyp { get; set; }
        public string EventName { get; set; }
        public int EventNr { get; set; }
        public short Position { get; set; }
    }

    /// <summary>
    /// Ein Eintrag der Event-Liste; geschützt ist ein Event, das ein anderer Mandant erstellt hat
    /// </summary>
    [Serializable]
    public class Protocol_LST1 {
        public Guid EventGuid { get; set; }
        public string EventName { get; set; }
        public short Position { get; set; }
        public bool IsProtected { get; set; }
    }

    /// <summary>
    /// Ein Zeitdatensatz eines Melders
    /// </summary>
    [Serializable]
    public class Protocol_TR01 {
        public int LfdNr { get; set; }
        public Guid EventGuid { get; set; }
        public ZeitRecordTyp ZeitRecordTyp { get; set; }
        public DateTime Zeitpunkt { get; set; }
    }

    /// <summary>
    /// Ein Token eines Melders
    /// </summary>
    [Serializable]
    public class Protocol_AC01 {
        public Guid Guid { get; set; }
        public ulong Nummer { get; set; }
        public bool Aktiv { get; set; }
    }

    /// <summary>
    /// Der Datensatz eines Mandanten
    /// </summary>
    [Serializable]
    public class Protocol_MA01 {
        public string Vollname { get; set; }
    }

    /// <summary>
    /// Der Datensatz eines Melders
    /// </summary>
    [Serializable]
    public class Protocol_PE01 {
        public string Vollname { get; set; }
    }
}
