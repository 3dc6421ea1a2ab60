using System.Collections.Generic;
using Fenvito.Security.Basis;
using WindowsControlLibrary.Globalization;

namespace Fenvito.Security {
    public static class FeatureNames {
        static readonly Dictionary<LizenzTyp, string> namen = new Dictionary<LizenzTyp, string> {
            { LizenzTyp.ZetaMandantClient, "Zeta-Mandanten-Client" }
        };

        /// <summary>
        /// Liefert den Anzeigenamen eines Lizenztyps
        /// </summary>
        public static string GetFriendlyName(LizenzTyp LizenzTyp) {
            return Sprachtools.Translate(namen[LizenzTyp]);
        }
    }

    /// <summary>
    /// Sicherheitselement, unter dem ein Token vergeben wird; der Aufrufer reicht es herein.
    /// </summary>
    public class SecurityElement {
    }
}
