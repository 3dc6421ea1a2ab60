using System;
using System.IO;
using System.Xml.Serialization;
using DatabaseLibrary.Base;

namespace PersonalModul.PersonalEinrichtung {
    /// <summary>
    /// Einrichtung des Personalmoduls
    /// </summary>
    public class PersonalEinrichtung : Datensatz {
        static PersonalEinrichtung instanz;

        public Guid? ZetaMandantGuid { get; set; }
        public byte[] ZetaMandantKey { get; set; }
        /// <summary>
        /// Name des Rechners des Zeta-Servers; "." ist dieser Rechner
        /// </summary>
        public string ZetaServer { get; set; } = ".";

        /// <summary>
        /// Liefert die eine gemeinsame Einrichtung, aus ihrer Datei gelesen, sofern sie gespeichert wurde
        /// </summary>
        public static PersonalEinrichtung GetPersonalEinrichtung() {
            if (instanz == null) {
                instanz = new PersonalEinrichtung();
                if (File.Exists(instanz.Pfad)) {
                    using (var stream = File.OpenRead(instanz.Pfad)) {
                        instanz = (PersonalEinrichtung)new XmlSerializer(typeof(PersonalEinrichtung)).Deserialize(stream);
                    }
                }
            }
            return instanz;
        }
    }
}
