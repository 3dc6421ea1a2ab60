using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using DatabaseLibrary.Misc;
using Daten.Basis.IPC;
using Daten.Basis.ZETA;
using Fenvito.Security;

namespace Daten.Basis.ZeitClient {
    /// <summary>
    /// Client des Zeta-Servers über eine Named Pipe. Jede Anfrage ist der Name des Befehls mit seinen
    /// Argumenten; der Server antwortet mit dem Status und den Ausgabewerten.
    /// </summary>
    public class ZeitClient {
        public const string PipeName = "ZetaServer";

        /// <summary>
        /// Melder und Mandant einer Token-Registrierung
        /// </summary>
        [Serializable]
        public class MandantPersonData {
            public string PersonName { get; set; }
            public string MandantName { get; set; }
            public string Aux { get; set; }
        }

        readonly NamedPipeClientStream pipe;
        readonly BinaryFormatter formatter = new BinaryFormatter();

        public KVP Status { get; private set; }

        public Guid? MandantGuid { get; private set; }

        public bool MandantIsConnected { get { return MandantGuid.HasValue; } }

        ZeitClient(NamedPipeClientStream pipe) {
            this.pipe = pipe;
        }

        /// <summary>
        /// Verbindet sich innerhalb des Timeouts mit dem Zeta-Server und übergibt ihm das Kennwort
        /// </summary>
        public static ZeitClient Create(string Server, string Secret, int TimeoutMs) {
            var pipe = new NamedPipeClientStream(Server, PipeName, PipeDirection.InOut);
            pipe.Connect(TimeoutMs);
            var zeitClient = new ZeitClient(pipe);
            zeitClient.Status = (KVP)zeitClient.Senden(nameof(Create), Secret)[0];
            return zeitClient;
        }

        /// <summary>
        /// Meldet die Sitzung an; ein dem Server bekannter Mandant ist danach ausgewählt.
        /// </summary>
        public bool LogonProcess(Guid? MandantGuid, bool AdminMode, bool ForceLogon) {
            var antwort = Senden(nameof(LogonProcess), MandantGuid, AdminMode, ForceLogon);
            this.MandantGuid = Wert<Guid?>(antwort, 1);
            Status = (KVP)antwort[0];
            return Status == NamedPipe_KVP.Status.OK;
        }

        public bool Ping() {
            var status = Senden(nameof(Ping))[0];
            if (status == NamedPipe_KVP.Status.BrokenPipe) {
                throw new BrokenPipeException();
            }
            return status == NamedPipe_KVP.Status.OK;
        }

        public void Disconnect(bool SendStatus) {
            if (SendStatus) {
                Senden(nameof(Disconnect));
            }
            pipe.Dispose();
        }

        public bool Do_UseMandant(Guid MandantGuid, out KVP Status) {
            if (!Ok(Senden(nameof(Do_UseMandant), MandantGuid), out Status)) {
                return false;
            }
            this.MandantGuid = MandantGuid;
            return true;
        }

        public bool Do_AddMandant(string MandantName, out Guid MandantGuid, out Guid MandantKey, out KVP Status) {
            var antwort = Senden(nameof(Do_AddMandant), MandantName);
            MandantGuid = Wert<Guid>(antwort, 1);
            MandantKey = Wert<Guid>(antwort, 2);
            return Ok(antwort, out Status);
        }

        public bool Do_ChangeMandant(string MandantName, Guid MandantGuid, out KVP Status) {
            return Ok(Senden(nameof(Do_ChangeMandant), MandantName, MandantGuid), out Status);
        }

        public KVP Do_GetCurrentMandantRecordEx(out Protocol_MA01 Data, eTriState Aktiv, eTriState Gesperrt) {
            return Abfrage(out Data, nameof(Do_GetCurrentMandantRecordEx), Aktiv, Gesperrt);
        }

        public bool Do_AddPerson(string PersonName, out Guid PersonGuid, out KVP Status, out int LfdNr, bool ForceNew) {
            var antwort = Senden(nameof(Do_AddPerson), PersonName, ForceNew);
            PersonGuid = Wert<Guid>(antwort, 1);
            LfdNr = Wert<int>(antwort, 2);
            return Ok(antwort, out Status);
        }

        /// <summary>
        /// Aktiviert oder deaktiviert einen Melder; liefert die letzte laufende Nummer seiner Zeitdatensätze.
        /// </summary>
        public bool Do_ActivatePerson(Guid PersonGuid, bool Aktiv, out KVP Status, out int LfdNr) {
            var antwort = Senden(nameof(Do_ActivatePerson), PersonGuid, Aktiv);
            LfdNr = Wert<int>(antwort, 1);
            return Ok(antwort, out Status);
        }

        public bool Do_ChangePerson(string PersonName, Guid PersonGuid, out KVP Status) {
            return Ok(Senden(nameof(Do_ChangePerson), PersonName, PersonGuid), out Status);
        }

        public KVP Do_GetPersonRecordEx(Guid PersonGuid, out Protocol_PE01 Data, eTriState Aktiv, eTriState Gesperrt) {
            return Abfrage(out Data, nameof(Do_GetPersonRecordEx), PersonGuid, Aktiv, Gesperrt);
        }

        /// <summary>
        /// Vergibt einen Token an einen Melder; das Sicherheitselement gehört dem Programm, der Server
        /// erhält nur die Nummer.
        /// </summary>
        public KVP Do_AddTokenToPerson(Guid PersonGuid, ulong Token, SecurityElement SecurityElement, out Guid TokenGuid) {
            return Abfrage(out TokenGuid, nameof(Do_AddTokenToPerson), PersonGuid, Token);
        }

        /// <summary>
        /// Entfernt einen Token eines Melders, mit GuidHelper.Full alle seine Tokens
        /// </summary>
        public KVP Do_RemoveAccessCodePerson(Guid TokenGuid, Guid PersonGuid) {
            return (KVP)Senden(nameof(Do_RemoveAccessCodePerson), TokenGuid, PersonGuid)[0];
        }

        public KVP Do_GetACP_Records(Guid PersonGuid, out List<Protocol_AC01> Data, eTriState Aktiv, eTriState Gesperrt) {
            return Abfrage(out Data, nameof(Do_GetACP_Records), PersonGuid, Aktiv, Gesperrt);
        }

        public KVP Do_GetACP_RecordsEx(Guid PersonGuid, out List<Protocol_AC01> Data, eTriState Aktiv, eTriState Gesperrt) {
            return Abfrage(out Data, nameof(Do_GetACP_RecordsEx), PersonGuid, Aktiv, Gesperrt);
        }

        /// <summary>
        /// Startet die Registrierung eines neuen Tokens am Terminal. QrData: drei Zeichen, dann das
        /// Timeout in Minuten; läuft schon eine (Busy), die Daten der laufenden.
        /// </summary>
        public KVP Do_TriggerNewAccessCode(Guid PersonGuid, out Guid TriggerGuid, out string QrData, out MandantPersonData PersonData) {
            var antwort = Senden(nameof(Do_TriggerNewAccessCode), PersonGuid);
            TriggerGuid = Wert<Guid>(antwort, 1);
            QrData = Wert<string>(antwort, 2);
            PersonData = Wert<MandantPersonData>(antwort, 3);
            return (KVP)antwort[0];
        }

        public KVP Do_QueryTrigger4NewAccessCode(out string Timeout, out MandantPersonData MandantPersonData) {
            var antwort = Senden(nameof(Do_QueryTrigger4NewAccessCode));
            Timeout = Wert<string>(antwort, 1);
            MandantPersonData = Wert<MandantPersonData>(antwort, 2);
            return (KVP)antwort[0];
        }

        public bool Do_CancelTokenScan(out KVP Status) {
            return Ok(Senden(nameof(Do_CancelTokenScan)), out Status);
        }

        public KVP Do_GetEventListeEx(EventContext EventContext, out List<Protocol_LST1> Data) {
            return Abfrage(out Data, nameof(Do_GetEventListeEx), EventContext);
        }

        /// <summary>
        /// Legt ein Event an; Event wird durch den Datensatz des Servers, mit seiner neuen EventGuid, ersetzt.
        /// </summary>
        public bool Do_AddEvent(ref Protocol_EVT1 Event, out KVP Status) {
            var antwort = Senden(nameof(Do_AddEvent), Event);
            Event = Wert<Protocol_EVT1>(antwort, 1) ?? Event;
            return Ok(antwort, out Status);
        }

        public bool Do_ChangeEvent(Protocol_EVT1 Event, out KVP Status) {
            return Ok(Senden(nameof(Do_ChangeEvent), Event), out Status);
        }

        public bool Do_RemoveEvent(Protocol_EVT1 Event, out KVP Status) {
            return Ok(Senden(nameof(Do_RemoveEvent), Event), out Status);
        }

        /// <summary>
        /// Meldet ein Event eines Melders; der Server legt dafür einen Zeitdatensatz an.
        /// </summary>
        public bool Do_Send_ChangeEvent(Protocol_EVT1 Event, out KVP Status) {
            return Ok(Senden(nameof(Do_Send_ChangeEvent), Event), out Status);
        }

        /// <summary>
        /// Liefert die Zeitdatensätze eines Melders ab einer laufenden Nummer innerhalb des Zeitraums
        /// </summary>
        public KVP Do_GetTimeRecordsEx(Guid PersonGuid, out List<Protocol_TR01> Data, DateTime Von, DateTime Bis, int AbLfdNr) {
            return Abfrage(out Data, nameof(Do_GetTimeRecordsEx), PersonGuid, Von, Bis, AbLfdNr);
        }

        /// <summary>
        /// Sendet eine Anfrage und liefert die Antwort: den Status, dann die Ausgabewerte. Ist die Pipe
        /// unterbrochen, besteht die Antwort nur aus dem Status BrokenPipe.
        /// </summary>
        object[] Senden(string Befehl, params object[] Argumente) {
            try {
                formatter.Serialize(pipe, new object[] { Befehl }.Concat(Argumente).ToArray());
                return (object[])formatter.Deserialize(pipe);
            }
            catch (Exception ex) when (ex is IOException || !pipe.IsConnected) {
                // The end of the stream while reading an answer means that the server has gone.
                return new object[] { NamedPipe_KVP.Status.BrokenPipe };
            }
        }

        KVP Abfrage<T>(out T Data, string Befehl, params object[] Argumente) {
            var antwort = Senden(Befehl, Argumente);
            Data = Wert<T>(antwort, 1);
            return (KVP)antwort[0];
        }

        static bool Ok(object[] Antwort, out KVP Status) {
            Status = (KVP)Antwort[0];
            return Status == NamedPipe_KVP.Status.OK;
        }

        static T Wert<T>(object[] Antwort, int Index) {
            return Antwort.Length > Index ? (T)Antwort[Index] : default(T);
        }
    }
}
