/*
 * Defines the status values of Zeta server requests as pairs of a number and a German text.
 * NamedPipe_KVP.Status holds one shared instance per status, keyed 0 through 18. When a status is
 * deserialized, as ZeitClient's answers are, it is swapped for the shared instance with the same
 * key, so comparing by reference finds it. ToLongString renders a status for display, and
 * BrokenPipeException uses it as its message.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using WindowsControlLibrary.Globalization;

namespace Daten.Basis.IPC {
    /// <summary>
    /// Status einer Anfrage an den Zeta-Server: Schlüssel und Text
    /// </summary>
    [Serializable]
    public class KVP : IObjectReference {
        /// <summary>
        /// Keys must stay unique among the Status fields, since GetRealObject takes the first field
        /// with a matching key.
        /// </summary>
        public int Key { get; private set; }
        public string Value { get; private set; }

        public KVP(int Key, string Value) {
            this.Key = Key;
            this.Value = Value;
        }

        public string ToLongString() {
            // Translate runs string.Format with no arguments, so a single brace in a status text
            // would throw FormatException; for example, Busy gives "Der Zeta-Server ist
            // beschäftigt. (17)".
            return $"{Sprachtools.Translate(Value)} ({Key})";
        }

        // A status read from the pipe stands for the instance of NamedPipe_KVP.Status with its key,
        // so callers can compare statuses with ==.
        public object GetRealObject(StreamingContext context) {
            // Reads every public field of Status as a static value and returns the first whose Key
            // equals this one; for example, an answer carrying key 8 becomes the DatasetNotFound
            // instance. A key that no field has makes First throw InvalidOperationException.
            return typeof(NamedPipe_KVP.Status).GetFields().Select(f => f.GetValue(null)).First(s => ((KVP)s).Key == Key);
        }
    }

    public class NamedPipe_KVP {
        public static class Status {
            public static readonly KVP OK = new KVP(0, "OK");
            public static readonly KVP BrokenPipe = new KVP(1, "Die Verbindung zum Zeta-Server ist unterbrochen.");
            public static readonly KVP PipeErrorDisconnectionForced = new KVP(2, "Der Zeta-Server hat die Verbindung getrennt.");
            public static readonly KVP UnknownMandant = new KVP(3, "Der Mandant ist unbekannt.");
            public static readonly KVP MandantIsDisabled = new KVP(4, "Der Mandant ist deaktiviert.");
            public static readonly KVP MandantIsLocked = new KVP(5, "Der Mandant ist gesperrt.");
            public static readonly KVP MandantExists = new KVP(6, "Der Mandant existiert bereits.");
            public static readonly KVP MandantExistsNA = new KVP(7, "Der Mandant existiert bereits, ist aber inaktiv.");
            public static readonly KVP DatasetNotFound = new KVP(8, "Der Datensatz wurde nicht gefunden.");
            public static readonly KVP DatasetIsLocked = new KVP(9, "Der Datensatz ist gesperrt.");
            public static readonly KVP DatasetIsDisabled = new KVP(10, "Der Datensatz ist deaktiviert.");
            public static readonly KVP PersonExists = new KVP(11, "Der Melder existiert bereits.");
            public static readonly KVP PersonExistsNA = new KVP(12, "Der Melder existiert bereits, ist aber inaktiv.");
            public static readonly KVP AccessCodeIsUsed = new KVP(13, "Der Token ist bereits vergeben.");
            public static readonly KVP AccessCodeIsLocked = new KVP(14, "Der Token ist gesperrt.");
            public static readonly KVP DuplicateNumber = new KVP(15, "Die Nummer ist doppelt vergeben.");
            public static readonly KVP AllLicensesInUse = new KVP(16, "Alle Lizenzen sind belegt.");
            public static readonly KVP Busy = new KVP(17, "Der Zeta-Server ist beschäftigt.");
            public static readonly KVP ProtectedDataset = new KVP(18, "Der Datensatz ist geschützt.");
        }
    }

    /// <summary>
    /// Die Pipe zum Zeta-Server ist unterbrochen.
    /// </summary>
    public class BrokenPipeException : Exception {
        /// <summary>
        /// The message is BrokenPipe's text followed by its key, " (1)".
        /// </summary>
        public BrokenPipeException() : base(NamedPipe_KVP.Status.BrokenPipe.ToLongString()) { }
    }
}
