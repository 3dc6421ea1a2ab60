namespace WindowsControlLibrary.Globalization {
    public static class Sprachtools {
        /// <summary>
        /// Übersetzt einen Text in die Sprache des Benutzers und setzt die Argumente ein. Deutsch ist
        /// die Ausgangssprache, daher bleibt der Text, wie er ist.
        /// </summary>
        public static string Translate(string Text, params object[] Args) {
            return string.Format(Text, Args);
        }
    }
}
