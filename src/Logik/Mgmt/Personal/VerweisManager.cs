using System.Windows.Forms;
using WindowsControlLibrary.Globalization;

namespace Logik.Mgmt.Personal {
    public class VerweisManager {
        public static VerweisManager Instanz { get; } = new VerweisManager();

        /// <summary>
        /// Fragt, was mit einem gleichnamigen inaktiven Zeta-Melder geschehen soll: false - ihn reaktivieren,
        /// true - einen neuen Melder anlegen, null - abbrechen
        /// </summary>
        public bool? ShowZetaUserInaktivDialog(string UserName) {
            var text = Sprachtools.Translate("Der Zeta-Melder '{0}' existiert bereits, ist aber inaktiv.\r\nJa: den inaktiven Melder reaktivieren\r\nNein: einen neuen Melder anlegen", UserName);
            switch (MessageBox.Show(text, "Zeta", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question)) {
                case DialogResult.Yes:
                    return false;
                case DialogResult.No:
                    return true;
                default:
                    return null;
            }
        }
    }
}
