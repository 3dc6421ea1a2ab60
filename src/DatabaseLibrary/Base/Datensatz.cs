using System;
using System.IO;
using System.Xml.Serialization;

namespace DatabaseLibrary.Base {
    /// <summary>
    /// Basis der Datensätze: Änderungsstatus, Editiermodus und Speichern als XML-Datei im Ordner
    /// Daten neben dem Programm
    /// </summary>
    public abstract class Datensatz {
        [XmlIgnore]
        public bool Modified { get; private set; }

        [XmlIgnore]
        public bool Editiermodus { get; private set; }

        public void SetModified() {
            Modified = true;
        }

        public void QueryEditmode() {
            Editiermodus = true;
        }

        public void LeaveEditmode() {
            Editiermodus = false;
        }

        /// <summary>
        /// Name der Datei des Datensatzes, ohne Endung
        /// </summary>
        protected virtual string Dateiname { get { return GetType().Name; } }

        public string Pfad { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Daten", Dateiname + ".xml"); } }

        public void Save() {
            Directory.CreateDirectory(Path.GetDirectoryName(Pfad));
            using (var stream = File.Create(Pfad)) {
                new XmlSerializer(GetType()).Serialize(stream, this);
            }
            Modified = false;
        }
    }

    /// <summary>
    /// Der Datensatz existiert nicht (mehr).
    /// </summary>
    public class FenvitoRecordNotFoundException : Exception {
        public FenvitoRecordNotFoundException(string message) : base(message) { }
    }
}
