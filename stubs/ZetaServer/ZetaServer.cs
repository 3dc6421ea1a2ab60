// Stand-in for the Zeta server, a separate server that commands the time-recording terminals and
// can't be had here. It serves ZeitClient's named pipe on this machine, one session for each
// connection, keeps its data in memory and answers only the commands that ZeitClient sends. What
// only the server's own administration sets (locked or disabled mandants, locked tokens and
// reporters, token licences) and the terminals themselves are not modelled.
// Start: mono ZetaServer.exe <secret>; the tests start it in-process with ZetaServer.Start.
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using DatabaseLibrary.Misc;
using Daten.Basis.IPC;
using Daten.Basis.ZETA;
using Daten.Basis.ZeitClient;

namespace Stubs {
    public class ZetaServer : IDisposable {
        class Mandant {
            public Guid Guid = Guid.NewGuid();
            public string Name;
        }

        class Person {
            public Guid Guid = Guid.NewGuid();
            public Guid? MandantGuid;
            public string Name;
            public bool Aktiv = true;
            public List<Protocol_TR01> Zeiten = new List<Protocol_TR01>();
        }

        class Token {
            public Protocol_AC01 Daten;
            public Guid PersonGuid;
        }

        // Minutes that a registration at a terminal waits for the new token
        const int ErfassungMinuten = 5;

        readonly string secret;
        readonly List<NamedPipeServerStream> pipes = new List<NamedPipeServerStream>();
        bool beendet;

        readonly List<Mandant> mandanten = new List<Mandant>();
        readonly List<Person> personen = new List<Person>();
        readonly List<Token> tokens = new List<Token>();
        readonly List<Protocol_EVT1> events = new List<Protocol_EVT1>();
        string erfassungQrData;
        DateTime erfassungEnde;
        ZeitClient.MandantPersonData erfassungDaten;

        ZetaServer(string Secret) {
            secret = Secret;
        }

        public static void Main(string[] args) {
            Console.WriteLine("Zeta-Server (Stand-in) bereit: Pipe " + ZeitClient.PipeName);
            new ZetaServer(args[0]).Lauschen();
        }

        /// <summary>
        /// Startet den Server im Prozess; Dispose beendet ihn mit allen Sitzungen.
        /// </summary>
        public static ZetaServer Start(string Secret) {
            var server = new ZetaServer(Secret);
            new Thread(server.Lauschen) { IsBackground = true }.Start();
            return server;
        }

        public void Dispose() {
            lock (pipes) {
                beendet = true;
                pipes.ForEach(p => p.Dispose());
            }
        }

        void Lauschen() {
            while (true) {
                var pipe = new NamedPipeServerStream(ZeitClient.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                lock (pipes) {
                    if (beendet) {
                        pipe.Dispose();
                        return;
                    }
                    pipes.Add(pipe);
                }
                try {
                    pipe.WaitForConnection();
                }
                catch (Exception) {
                    return;
                }
                new Thread(() => Sitzung(pipe)) { IsBackground = true }.Start();
            }
        }

        void Sitzung(NamedPipeServerStream pipe) {
            var formatter = new BinaryFormatter();
            Guid? mandant = null;
            try {
                using (pipe) {
                    var anmeldung = (object[])formatter.Deserialize(pipe);
                    if ((string)anmeldung[0] != nameof(ZeitClient.Create) || (string)anmeldung[1] != secret) {
                        formatter.Serialize(pipe, new object[] { NamedPipe_KVP.Status.PipeErrorDisconnectionForced });
                        return;
                    }
                    formatter.Serialize(pipe, new object[] { NamedPipe_KVP.Status.OK });
                    while (true) {
                        var anfrage = (object[])formatter.Deserialize(pipe);
                        lock (this) {
                            formatter.Serialize(pipe, Ausführen(anfrage, ref mandant));
                        }
                        if ((string)anfrage[0] == nameof(ZeitClient.Disconnect)) {
                            return;
                        }
                    }
                }
            }
            catch (Exception) {
                // The client has gone, or the server is being stopped.
            }
        }

        static bool Passt(eTriState Filter, bool Wert) {
            return Filter == eTriState.Null || (Filter == eTriState.True) == Wert;
        }

        /// <summary>
        /// Passt ein Datensatz zu den Filtern "aktiv" und "gesperrt" einer Anfrage? Gesperrt ist keiner.
        /// </summary>
        static bool Passt(object[] Anfrage, int Index, bool Aktiv) {
            return Passt((eTriState)Anfrage[Index], Aktiv) && Passt((eTriState)Anfrage[Index + 1], false);
        }

        object[] Ausführen(object[] a, ref Guid? mandant) {
            var ok = NamedPipe_KVP.Status.OK;
            var nichtGefunden = NamedPipe_KVP.Status.DatasetNotFound;
            // The session's mandant, copied since the lambdas below can't read a ref parameter
            var sitzungsMandant = mandant;
            var aktuellerMandant = mandanten.FirstOrDefault(m => m.Guid == sitzungsMandant);
            // A reporter of the session's mandant, by the Guid at the given index of the request
            Func<int, Person> person = i => personen.FirstOrDefault(p => p.Guid == (Guid)a[i] && p.MandantGuid == sitzungsMandant);
            var erfassungLäuft = erfassungQrData != null && DateTime.Now < erfassungEnde;

            switch ((string)a[0]) {
                case nameof(ZeitClient.Ping):
                case nameof(ZeitClient.Disconnect):
                    return new object[] { ok };
                case nameof(ZeitClient.LogonProcess):
                    mandant = mandanten.FirstOrDefault(m => m.Guid == (Guid?)a[1])?.Guid;
                    return new object[] { ok, mandant };
                case nameof(ZeitClient.Do_UseMandant):
                    if (!mandanten.Any(m => m.Guid == (Guid)a[1])) {
                        return new object[] { NamedPipe_KVP.Status.UnknownMandant };
                    }
                    mandant = (Guid)a[1];
                    return new object[] { ok };
                case nameof(ZeitClient.Do_AddMandant): {
                        if (mandanten.Any(m => m.Name == (string)a[1])) {
                            return new object[] { NamedPipe_KVP.Status.MandantExists, Guid.Empty, Guid.Empty };
                        }
                        var neu = new Mandant { Name = (string)a[1] };
                        mandanten.Add(neu);
                        return new object[] { ok, neu.Guid, Guid.NewGuid() };
                    }
                case nameof(ZeitClient.Do_ChangeMandant): {
                        var geändert = mandanten.FirstOrDefault(m => m.Guid == (Guid)a[2]);
                        if (geändert == null) {
                            return new object[] { nichtGefunden };
                        }
                        geändert.Name = (string)a[1];
                        return new object[] { ok };
                    }
                case nameof(ZeitClient.Do_GetCurrentMandantRecordEx):
                    if (aktuellerMandant == null || !Passt(a, 1, true)) {
                        return new object[] { nichtGefunden, null };
                    }
                    return new object[] { ok, new Protocol_MA01 { Vollname = aktuellerMandant.Name } };
                case nameof(ZeitClient.Do_AddPerson): {
                        var gleichnamig = personen.Where(p => p.MandantGuid == sitzungsMandant && p.Name == (string)a[1]).ToList();
                        if (gleichnamig.Any(p => p.Aktiv)) {
                            return new object[] { NamedPipe_KVP.Status.PersonExists, Guid.Empty, 0 };
                        }
                        if (gleichnamig.Any() && !(bool)a[2]) {
                            return new object[] { NamedPipe_KVP.Status.PersonExistsNA, gleichnamig[0].Guid, 0 };
                        }
                        var neu = new Person { MandantGuid = sitzungsMandant, Name = (string)a[1] };
                        personen.Add(neu);
                        return new object[] { ok, neu.Guid, 0 };
                    }
                case nameof(ZeitClient.Do_ActivatePerson): {
                        var gefunden = person(1);
                        if (gefunden == null) {
                            return new object[] { nichtGefunden, 0 };
                        }
                        if (!gefunden.Aktiv && !(bool)a[2]) {
                            return new object[] { NamedPipe_KVP.Status.DatasetIsDisabled, 0 };
                        }
                        gefunden.Aktiv = (bool)a[2];
                        return new object[] { ok, gefunden.Zeiten.Count };
                    }
                case nameof(ZeitClient.Do_ChangePerson): {
                        var gefunden = person(2);
                        if (gefunden == null) {
                            return new object[] { nichtGefunden };
                        }
                        gefunden.Name = (string)a[1];
                        return new object[] { ok };
                    }
                case nameof(ZeitClient.Do_GetPersonRecordEx): {
                        var gefunden = person(1);
                        if (gefunden == null || !Passt(a, 2, gefunden.Aktiv)) {
                            return new object[] { nichtGefunden, null };
                        }
                        return new object[] { ok, new Protocol_PE01 { Vollname = gefunden.Name } };
                    }
                case nameof(ZeitClient.Do_AddTokenToPerson): {
                        var vergeben = tokens.FirstOrDefault(t => t.Daten.Aktiv && t.Daten.Nummer == (ulong)a[2]);
                        if (vergeben != null) {
                            return new object[] { vergeben.PersonGuid == (Guid)a[1] ? NamedPipe_KVP.Status.DuplicateNumber : NamedPipe_KVP.Status.AccessCodeIsUsed, Guid.Empty };
                        }
                        var neu = new Token { PersonGuid = (Guid)a[1], Daten = new Protocol_AC01 { Guid = Guid.NewGuid(), Nummer = (ulong)a[2], Aktiv = true } };
                        tokens.Add(neu);
                        return new object[] { ok, neu.Daten.Guid };
                    }
                case nameof(ZeitClient.Do_RemoveAccessCodePerson): {
                        var entfernt = tokens.Where(t => t.PersonGuid == (Guid)a[2] && t.Daten.Aktiv && ((Guid)a[1] == GuidHelper.Full || t.Daten.Guid == (Guid)a[1])).ToList();
                        if (entfernt.Count == 0 && (Guid)a[1] != GuidHelper.Full) {
                            return new object[] { nichtGefunden };
                        }
                        // A removed token stays as an inactive record.
                        entfernt.ForEach(t => t.Daten.Aktiv = false);
                        return new object[] { ok };
                    }
                case nameof(ZeitClient.Do_GetACP_Records):
                case nameof(ZeitClient.Do_GetACP_RecordsEx):
                    return new object[] { ok, tokens.Where(t => t.PersonGuid == (Guid)a[1] && Passt(a, 2, t.Daten.Aktiv)).Select(t => t.Daten).ToList() };
                case nameof(ZeitClient.Do_TriggerNewAccessCode): {
                        if (erfassungLäuft) {
                            return new object[] { NamedPipe_KVP.Status.Busy, Guid.Empty, erfassungQrData, erfassungDaten };
                        }
                        var gefunden = person(1);
                        if (gefunden == null) {
                            return new object[] { nichtGefunden, Guid.Empty, null, null };
                        }
                        var trigger = Guid.NewGuid();
                        erfassungQrData = trigger.ToString("N").Substring(0, 3) + ErfassungMinuten;
                        erfassungEnde = DateTime.Now.AddMinutes(ErfassungMinuten);
                        erfassungDaten = new ZeitClient.MandantPersonData { PersonName = gefunden.Name, MandantName = aktuellerMandant.Name };
                        return new object[] { ok, trigger, erfassungQrData, erfassungDaten };
                    }
                case nameof(ZeitClient.Do_QueryTrigger4NewAccessCode):
                    if (erfassungLäuft) {
                        return new object[] { NamedPipe_KVP.Status.Busy, Math.Ceiling((erfassungEnde - DateTime.Now).TotalMinutes).ToString(), erfassungDaten };
                    }
                    return new object[] { ok, null, null };
                case nameof(ZeitClient.Do_CancelTokenScan):
                    erfassungQrData = null;
                    return new object[] { ok };
                case nameof(ZeitClient.Do_GetEventListeEx):
                    return new object[] { ok, events.Select(e => new Protocol_LST1 { EventGuid = e.EventGuid, EventName = e.EventName, Position = e.Position, IsProtected = e.MandantGuid != sitzungsMandant }).ToList() };
                case nameof(ZeitClient.Do_AddEvent): {
                        var neu = (Protocol_EVT1)a[1];
                        neu.EventGuid = Guid.NewGuid();
                        neu.MandantGuid = sitzungsMandant.Value;
                        events.Add(neu);
                        return new object[] { ok, neu };
                    }
                case nameof(ZeitClient.Do_ChangeEvent):
                case nameof(ZeitClient.Do_RemoveEvent): {
                        var evt = (Protocol_EVT1)a[1];
                        var gespeichert = events.FirstOrDefault(e => e.EventGuid == evt.EventGuid);
                        if (gespeichert == null) {
                            return new object[] { nichtGefunden };
                        }
                        if (gespeichert.MandantGuid != sitzungsMandant) {
                            return new object[] { NamedPipe_KVP.Status.ProtectedDataset };
                        }
                        if ((string)a[0] == nameof(ZeitClient.Do_RemoveEvent)) {
                            events.Remove(gespeichert);
                        }
                        else {
                            gespeichert.EventName = evt.EventName;
                            gespeichert.Position = evt.Position;
                        }
                        return new object[] { ok };
                    }
                case nameof(ZeitClient.Do_Send_ChangeEvent): {
                        var evt = (Protocol_EVT1)a[1];
                        var gefunden = personen.FirstOrDefault(p => p.Guid == evt.PersonGuid && p.MandantGuid == evt.MandantGuid);
                        if (gefunden == null) {
                            return new object[] { nichtGefunden };
                        }
                        gefunden.Zeiten.Add(new Protocol_TR01 { LfdNr = gefunden.Zeiten.Count + 1, EventGuid = evt.EventGuid, ZeitRecordTyp = evt.ZeitRecordTyp, Zeitpunkt = DateTime.Now });
                        return new object[] { ok };
                    }
                case nameof(ZeitClient.Do_GetTimeRecordsEx): {
                        var gefunden = person(1);
                        if (gefunden == null) {
                            return new object[] { nichtGefunden, null };
                        }
                        return new object[] { ok, gefunden.Zeiten.Where(z => z.Zeitpunkt >= (DateTime)a[2] && z.Zeitpunkt <= (DateTime)a[3] && z.LfdNr >= (int)a[4]).ToList() };
                    }
                default:
                    throw new NotSupportedException((string)a[0]);
            }
        }
    }
}
