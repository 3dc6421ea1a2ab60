/*
 * Holds an employee with ZetaUserGuid and ZetaLfdNummer; Save writes it to
 * Daten/PersonalBase_<Guid>.xml beside the program, one file per Guid.
 */
using System;
using DatabaseLibrary.Base;

namespace PersonalModul {
    /// <summary>
    /// Datensatz eines Mitarbeiters
    /// </summary>
    public class PersonalBase : Datensatz {
        public Guid Guid { get; set; } = Guid.NewGuid();
        public string VollName { get; set; }
        public Guid? ZetaUserGuid { get; set; }
        public int? ZetaLfdNummer { get; set; }

        protected override string Dateiname { get { return "PersonalBase_" + Guid; } }
    }
}
