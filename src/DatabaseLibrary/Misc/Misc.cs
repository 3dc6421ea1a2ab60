using System;

namespace DatabaseLibrary.Misc {
    /// <summary>
    /// Filter der Datensatz-Abfragen: Null lässt jeden Wert zu
    /// </summary>
    public enum eTriState { Null, True, False }

    public static class GuidHelper {
        /// <summary>
        /// Die Guid mit allen Bits gesetzt; steht z. B. für alle Tokens eines Melders
        /// </summary>
        public static readonly Guid Full = new Guid("ffffffff-ffff-ffff-ffff-ffffffffffff");
    }
}
