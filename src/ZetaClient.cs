/*
 * Wraps a named-pipe connection to a time-recording server behind a license check, a lazily
 * created ZeitClient and per-call timeouts, and offers operations on the mandant, on persons
 * (Melder), their tokens and events. Most public operations first call Connect, which creates and
 * logs on the ZeitClient when it is null, otherwise pings it and rebuilds it up to three times,
 * and then selects the mandant whose Guid is kept in the static PersonalEinrichtung shared by all
 * instances. Guids handed out by the server are written into PersonalEinrichtung or PersonalBase
 * and saved, and are cleared again when the server reports the record as gone. ZetaEvents caches
 * the mandant's unprotected events and is refreshed by LoadEvents after each event change.
 */
using System;
using DatabaseLibrary.Base;
using Daten.Basis.IPC;
using Fenvito.Security;
using Fenvito.Security.Basis;
using PersonalModul;
using PersonalModul.PersonalEinrichtung;
using System.Collections.Generic;
using DatabaseLibrary.Misc;
using Logik.Mgmt.Personal;
using Daten;
using WindowsControlLibrary.Globalization;
using Daten.Basis.ZETA;
using System.Threading.Tasks;
using Daten.Basis.ZeitClient;
using System.Linq;

namespace Logik.Mgmt {
    public class ZetaClient : IDisposable {
        /// <summary>
        /// LoadEvents clears this list and then assigns a new one, so a reference taken before a
        /// reload ends up empty rather than holding the old events.
        /// </summary>
        public List<Protocol_LST1> ZetaEvents { get; private set; } = new List<Protocol_LST1>();
        /// <summary>
        /// Time of the last successful LoadEvents; stays null until then and drives the three-hour
        /// freshness check.
        /// </summary>
        private DateTime? eventsLoaded = null;

        /// <summary>
        /// Static and read once when the type is first used, so every instance shares the same
        /// server address, mandant Guid and key, and a change made through one instance is seen by
        /// all.
        /// </summary>
        static PersonalEinrichtung personalEinrichtung = PersonalEinrichtung.GetPersonalEinrichtung();

        public ZetaClient() {
            // An instance cannot exist without at least one license of this type, because the
            // constructor throws before any field other than the initializers is set.
            if (!HasLizenz) {
                throw new Exception(Sprachtools.Translate("Sie haben keine Lizenz für '{0}' erworben.", FeatureNames.GetFriendlyName(LizenzTyp.ZetaMandantClient)));
            }
        }


        public ZeitClient ZeitClient { get; private set; }

        /// <summary>
        /// Only checks that a Guid is stored locally; whether the server still knows the mandant is
        /// found out in Connect and GetMandantBezeichnung.
        /// </summary>
        static public bool MandantRegistriert { get { return personalEinrichtung.ZetaMandantGuid.HasValue; } }

        static public Guid? ZetaMandantGuid { get { return personalEinrichtung.ZetaMandantGuid; } }

        static public bool HasLizenz { get { return Lizenzen.GetLicenseCount(LizenzTyp.ZetaMandantClient) > 0; } }

        public void Connect() {
            // Uses mandant selection and allows reconnects, starting the retry count at zero.
            Connect(true, null, true, 0, false);
        }

        /// <summary>
        /// Does not force a new connection: if the existing pipe answers the ping, the same
        /// ZeitClient comes back; it is a new instance only when Connect had to rebuild it.
        /// </summary>
        public void ReConnect(out ZeitClient newZeitClient) {
            Connect(true, null, true, 0, false);
            newZeitClient = ZeitClient;
        }

        /// <summary>
        /// Verbindung zum Zeta-Server herstellen (ggf. auch nur neu bestätigen), den Mandanten anmelden
        /// </summary>
        /// <param name="UseMandant">Mandant anmelden</param>
        /// <param name="OtherZetaServer">[optional] alternative Server-Adresse</param>
        /// <param name="AllowReconnect">false, um die Wiederhelstellung der Verbindung zu unterbinden</param>
        /// <param name="ReconnectCounter">Anzahl der Wiederhelstellungsversuche der Verbindung. Wird von Connect() selbst verwaltet.</param>
        public void Connect(bool UseMandant = true, string OtherZetaServer = null, bool AllowReconnect = true, int ReconnectCounter = 0, bool AdminMode = false) {
            // A null ZeitClient means no connection yet or one dropped by Disconnect or a pipe
            // error, so a fresh client is created and logged on.
            if (ZeitClient == null) {
                try {
                    // OtherZetaServer, when given, overrides the address configured in
                    // PersonalEinrichtung; creation runs under the 60-second timeout.
                    ZeitClient = RunWithTimeout(() => ZeitClient.Create(OtherZetaServer ?? personalEinrichtung.ZetaServer, "ZETA_PIPE_SECRET_PLACEHOLDER", 3000), 60);
                    if (ZeitClient.Status != NamedPipe_KVP.Status.OK) {
                        // The message may be null, since the status is read with a
                        // null-conditional.
                        throw new Exception(ZeitClient.Status?.ToLongString());
                    }

                    // Logs on with the stored mandant Guid, which may be null when no mandant is
                    // registered yet, as in ConfigMandant's first Connect(false).
                    if (!RunWithTimeout(() => ZeitClient.LogonProcess(ZetaMandantGuid, AdminMode, false), 60)) {
                        throw new Exception(ZeitClient.Status?.ToLongString());
                    }
                }
                catch (Exception ex) {
                    // Drops the partly opened client so the next Connect starts from the creation
                    // branch again instead of reusing it.
                    Disconnect(false);
                    throw new Exception(Sprachtools.Translate("Verbindung zum Zeta-Server fehlgeschlagen.") + "\r\n" + ex.Message, ex);
                }
            }
            else {
                // With an existing client, a ping decides whether the pipe is still usable.
                var reconnect = false;
                try {
                    // Reconnects only when the ping fails, reconnects are allowed and fewer than
                    // three attempts were made; with counters 0, 1 and 2 passing, at most three
                    // nested rebuilds happen before a failed ping is left as it is.
                    if (!RunWithTimeout(() => ZeitClient.Ping(), 60) && AllowReconnect && ReconnectCounter < 3) {
                        reconnect = true;
                    }
                }
                catch (BrokenPipeException) {
                    if (AllowReconnect && ReconnectCounter < 3) {
                        reconnect = true;
                    }
                }
                catch (Exception) {
                }

                if (reconnect) {
                    // Setting the client to null makes the recursive call take the creation
                    // branch.
                    ZeitClient = null;
                    // The pre-increment passes the raised count down; AdminMode is not forwarded,
                    // so the nested call uses its default. After it returns, this call still runs
                    // the mandant block below, which then finds the mandant already selected.
                    Connect(UseMandant, OtherZetaServer, true, ++ReconnectCounter);
                }
            }

            if (UseMandant) {
                // Mandant selection is repeated only when the client is on another mandant or
                // reports it as not connected.
                if (ZeitClient.MandantGuid != ZetaMandantGuid || !ZeitClient.MandantIsConnected) {
                    if (!MandantRegistriert) {
                        throw new Exception(Sprachtools.Translate("Der Mandant ist nicht registriert."));
                    }


                    KVP result = null;

                    // result is captured by the lambda and read after RunWithTimeout returns to
                    // pick the error message.
                    if (!RunWithTimeout(() => ZeitClient.Do_UseMandant(personalEinrichtung.ZetaMandantGuid.Value, out result), 60)) {
                        // When the server no longer knows the mandant, the stored Guid is cleared
                        // and saved immediately, unless an edit is in progress, in which case it
                        // is only marked modified for that editor to save; the record-not-found
                        // exception lets callers tell this case apart.
                        if (result == NamedPipe_KVP.Status.UnknownMandant) {
                            personalEinrichtung.SetModified();
                            personalEinrichtung.ZetaMandantGuid = null;
                            if (!personalEinrichtung.Editiermodus) {
                                personalEinrichtung.QueryEditmode();
                                personalEinrichtung.Save();
                                personalEinrichtung.LeaveEditmode();
                            }
                            throw new FenvitoRecordNotFoundException(Sprachtools.Translate("Der Mandant ist im Zeta nicht mehr registriert und wird daher getrennt."));
                        }
                        else if (result == NamedPipe_KVP.Status.MandantIsDisabled) {
                            throw new Exception(Sprachtools.Translate("Der Mandant wurde im Zeta deaktiviert.") + "\r\n" + Sprachtools.Translate("Wenden Sie sich bitte an Ihren Administrator."));
                        }
                        else if (result == NamedPipe_KVP.Status.MandantIsLocked) {
                            throw new Exception(Sprachtools.Translate("Der Mandant wurde im Zeta gesperrt.") + "\r\n" + Sprachtools.Translate("Wenden Sie sich bitte an Ihren Administrator."));
                        }
                        else {
                            throw new Exception(Sprachtools.Translate("Bei der Auswahl des Zeta-Mandanten ist ein Fehler aufgetreten: {0}", result.ToLongString()));
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Verbindung zum Zeta-Server trennen
        /// </summary>
        public void Disconnect(bool Logoff = false, bool SendStatus = true) {
            // Errors from ZeitClient.Disconnect are swallowed, so the client reference is set to
            // null whether or not the server acknowledged; the Logoff argument does not reach the
            // call.
            if (ZeitClient != null) {
                RunWithTimeout(() => {
                    try {
                        ZeitClient.Disconnect(SendStatus);
                    }
                    catch { }
                    ZeitClient = null;
                });
            }
        }

        public void Dispose() {
            // Disposal only closes the pipe; the shared PersonalEinrichtung and the ZetaEvents
            // list are left as they are.
            Disconnect(false);
        }

        /// <summary>
        /// Liefert die Zeitdatensätze eines Melders ab einer laufenden Nummer
        /// </summary>
        public List<Protocol_TR01> GetDaten(Guid UserGuid, int AbLfdNummer) {
            Connect();

            return RunWithTimeout(() => {
                // Asks for the whole date range and filters only by running number, starting at
                // AbLfdNummer.
                var result = ZeitClient.Do_GetTimeRecordsEx(UserGuid, out var data, DateTime.MinValue, DateTime.MaxValue, AbLfdNummer);
                if (result != NamedPipe_KVP.Status.OK) {
                    throw new Exception("Fehler beim Abruf der Zeta-Datensätze: " + result.ToLongString());
                }
                else {
                    // Sorted ascending by LfdNr so callers can take the last entry as the highest
                    // number received.
                    return data.OrderBy(x => x.LfdNr).ToList();
                }
            }, 60);
        }

        public void SendEvent(Guid UserGuid, Guid EventGuid, ZeitRecordTyp ZeitRecordTyp) {
            Connect();

            RunWithTimeout(() => {
                var protocol_EVT1 = new Protocol_EVT1() {
                    EventGuid = EventGuid,
                    PersonGuid = UserGuid,
                    MandantGuid = personalEinrichtung.ZetaMandantGuid.Value,
                    Eingabequelle = Eingabequelle.Mandant,
                    ZeitRecordTyp = ZeitRecordTyp
                };

                // The status out parameter carries the reason when the call returns false.
                if (!ZeitClient.Do_Send_ChangeEvent(protocol_EVT1, out var status)) {
                    throw new Exception(Sprachtools.Translate("Bei der Event-Übermittlung ist ein Fehler aufgetreten: {0}", status.ToLongString()));
                }
            }, 60);
        }

        /// <summary>
        /// Führt eine übergebene Aktion mit Timeout aus
        /// </summary>
        /// <param name="Action">Zu durchzuführende Aktion</param>
        /// <param name="TimeoutSekunden">Timeout</param>
        public void RunWithTimeout(Action Action, int TimeoutSekunden = 60) {
            // Wraps the action as a function returning a dummy value so both overloads share one
            // implementation.
            RunWithTimeout(() => { Action(); return 1; }, TimeoutSekunden);
        }

        /// <summary>
        /// Führt eine übergebene Funktion mit Timeout aus
        /// </summary>
        /// <typeparam name="T">Return-Typ der auszuführenden Funktion</typeparam>
        /// <param name="Func">Auszuführende Funktion</param>
        /// <param name="TimeoutSekunden">Timeout</param>
        public T RunWithTimeout<T>(Func<T> Func, int TimeoutSekunden = 60) {
            // The delegate's exception is stored here instead of faulting the task, so it is
            // rethrown as itself rather than wrapped in an AggregateException by Result.
            Exception exception = null;
            var result = Task.Run(() => {
                try {
                    return Func();
                }
                catch (Exception ex) {
                    exception = ex;
                    return default;
                }
            });

            // Counts sleep intervals, not measured time: with 60 seconds the loop allows 6000
            // steps of 10 ms, and since Sleep may take longer, the real wait can exceed the limit.
            var wait = 0;
            while (!result.IsCompleted) {
                System.Threading.Thread.Sleep(10);
                wait += 10;
                if (wait >= (TimeoutSekunden * 1000)) {
                    // The task is not cancelled here; the delegate may still finish later and
                    // assign fields such as ZeitClient after the caller has received this
                    // exception.
                    throw new Exception($"Timeout von {TimeoutSekunden} Sekunden im ZETA-Client überschritten. Vorgang abgebrochen.");
                }
            }

            // Checked only after completion, so a delegate that throws never trips the timeout.
            if (exception != null) throw exception;
            return result.Result;
        }

        /// <summary>
        /// Returns true when a new mandant was registered and false when an existing one was only
        /// renamed.
        /// </summary>
        public bool ConfigMandant(string MandantName) {
            Guid zetaMandantGuid;
            Guid zetaMandantKey;
            KVP status;

            if (!MandantRegistriert) {
                // Refused with pending changes because the Save below would store them together
                // with the new Guid and key.
                if (personalEinrichtung.Modified) {
                    throw new Exception(Sprachtools.Translate("Speichern oder verwerfen Sie zuerst aktuelle Änderungen an der Einrichtung."));
                }

                // Connects without mandant selection, since no mandant exists yet to select.
                Connect(false);

                if (ZeitClient.Do_AddMandant(MandantName, out zetaMandantGuid, out zetaMandantKey, out status)) {
                    personalEinrichtung.ZetaMandantGuid = zetaMandantGuid;
                    // The key Guid is stored as its 16-byte array.
                    personalEinrichtung.ZetaMandantKey = zetaMandantKey.ToByteArray();
                    personalEinrichtung.Save();
                    // Now that the Guid is stored, a full Connect selects the newly created
                    // mandant.
                    Connect();
                }
                else if (status == NamedPipe_KVP.Status.MandantExists) {
                    throw new Exception(Sprachtools.Translate("Der Zeta-Mandant '{0}' existiert bereits.", MandantName));
                }
                else if (status == NamedPipe_KVP.Status.MandantExistsNA) {
                    throw new Exception(Sprachtools.Translate("Der Zeta-Mandant '{0}' existiert bereits, ist aber inaktiv.", MandantName));
                }
                else {
                    throw new Exception(Sprachtools.Translate("Bei der Registrierung des Zeta-Mandanten ist ein Fehler aufgetreten: {0}", status.ToLongString()));
                }
                return true;
            }
            // An already registered mandant is connected normally and renamed on the server.
            Connect();

            if (!ZeitClient.Do_ChangeMandant(MandantName, personalEinrichtung.ZetaMandantGuid.Value, out status)) {
                throw new Exception(Sprachtools.Translate("Bei der Änderung des Zeta-Mandanten ist ein Fehler aufgetreten: {0}", status.ToLongString()));
            }

            return false;
        }


        /* Mandant */
        /// <summary>
        /// Liefert die Bezeichnung des Zeta-Mandanten
        /// </summary>
        public string GetMandantBezeichnung() {
            Connect();

            // Passes eTriState.Null for both filter arguments.
            KVP result = ZeitClient.Do_GetCurrentMandantRecordEx(out var data, eTriState.Null, eTriState.Null);
            // A missing record, or OK without data, both count as the mandant being gone.
            if (result == NamedPipe_KVP.Status.DatasetNotFound || (result == NamedPipe_KVP.Status.OK && data == null)) {
                Disconnect();

                // Unlike Connect, this path only marks the Guid as cleared and does not save it.
                personalEinrichtung.SetModified();
                personalEinrichtung.ZetaMandantGuid = null;
                throw new Exception(Sprachtools.Translate("Der Mandant ist im Zeta nicht mehr registriert und wird daher getrennt."));
            }
            else if (result != NamedPipe_KVP.Status.OK) {
                throw new Exception("Fehler beim Abruf der Zeta-Mandant-Bezeichnung: " + result.ToLongString());
            }

            // data is non-null here, because OK with null data was handled above.
            return data.Vollname;
        }


        /* Melder */
        // Registrierung
        /// <summary>
        /// Registrieren des Melders (ForceNew verursacht ggf. eine Doppelung bei inaktiven Datensätzen, auch wenn ein gleichnamiger inaktiver Melder existiert)
        /// </summary>
        public bool ConfigUser(PersonalBase PersonalBase, string UserName, bool ForceNew = false) {
            // Returns true when a person was registered or reactivated, false when an existing one
            // was only renamed.
            Connect();

            if (ZeitClient == null) {
                return false;
            }

            if (PersonalBase.ZetaUserGuid == null) {
                // Refused with pending changes because Save below would store them along with the
                // new Guid.
                if (PersonalBase.Modified) {
                    throw new Exception(Sprachtools.Translate("Speichern oder verwerfen Sie zuerst aktuelle Änderungen am Personal."));
                }

                if (ZeitClient.Do_AddPerson(UserName, out var guid, out var status, out var lfdnr, ForceNew)) {
                    PersonalBase.ZetaUserGuid = guid;
                    // A newly added person gets no running number here, while the reactivation
                    // path stores the one returned.
                    PersonalBase.ZetaLfdNummer = null;
                    PersonalBase.Save();
                }
                else if (status == NamedPipe_KVP.Status.PersonExists) {
                    throw new Exception(Sprachtools.Translate("Der Zeta-Melder '{0}' existiert bereits.", UserName));
                }
                else if (status == NamedPipe_KVP.Status.PersonExistsNA) {
                    // The dialog returns a nullable bool: false reactivates the existing inactive
                    // person using the Guid Do_AddPerson returned, true creates a new one, null
                    // cancels.
                    var result = VerweisManager.Instanz.ShowZetaUserInaktivDialog(UserName);
                    if (result == false) {
                        if (ZeitClient.Do_ActivatePerson(guid, true, out status, out lfdnr)) {
                            PersonalBase.ZetaUserGuid = guid;
                            PersonalBase.ZetaLfdNummer = lfdnr;
                            PersonalBase.Save();
                        }
                        else {
                            throw new Exception(Sprachtools.Translate("Bei der Reaktivierung des Zeta-Melders ist ein Fehler aufgetreten: {0}", status.ToLongString()));
                        }
                    }
                    else if (result == true) {
                        // Repeats the registration with ForceNew set, which adds a new person even
                        // though an inactive one with this name exists.
                        return ConfigUser(PersonalBase, UserName, true);
                    }
                    else {
                        throw new Exception(Sprachtools.Translate("Vorgang abgebrochen"));
                    }
                }
                else {
                    throw new Exception(Sprachtools.Translate("Bei der Registrierung des Zeta-Melders ist ein Fehler aufgetreten: {0}", status.ToLongString()));
                }
                return true;
            }
            else {
                // With a Guid already stored, only the name on the server is changed; nothing is
                // saved locally.
                if (ZeitClient.Do_ChangePerson(UserName, PersonalBase.ZetaUserGuid.Value, out var status)) {
                    return false;
                }
                else {
                    throw new Exception(Sprachtools.Translate("Bei der Änderung des Zeta-Melders ist ein Fehler aufgetreten: {0}", status.ToLongString()));
                }
            }
        }

        /// <summary>
        /// Deaktivieren des Melders (+ vorher Tokens entfernen)
        /// </summary>
        public bool DeactivateUser(PersonalBase PersonalBase) {
            // Returns true when a linked person was deactivated and false when the record had no
            // Guid and nothing was done.
            Connect();

            if (PersonalBase.ZetaUserGuid.HasValue) {
                if (PersonalBase.Modified) {
                    throw new Exception(Sprachtools.Translate("Speichern oder verwerfen Sie zuerst aktuelle Änderungen am Personal."));
                }

                // RemoveTokenFromPerson throws on any non-OK status, so a failed token removal
                // stops deactivation before the person is touched.
                RemoveTokenFromPerson(PersonalBase, GuidHelper.Full);  // alle Tokens entfernen

                // Passing false to Do_ActivatePerson deactivates; the running number is discarded.
                var success = ZeitClient.Do_ActivatePerson(PersonalBase.ZetaUserGuid.Value, false, out var status, out var _);
                // A locked or disabled person counts as successfully deactivated, so the local
                // link is dropped anyway.
                if (!success &&
                    (status == NamedPipe_KVP.Status.DatasetIsLocked ||
                    status == NamedPipe_KVP.Status.DatasetIsDisabled)) {
                    status = NamedPipe_KVP.Status.OK;
                    success = true;
                }

                if (success) {
                    // Both the Guid and the running number are cleared so the record no longer
                    // points to the server's person.
                    PersonalBase.ZetaUserGuid = null;
                    PersonalBase.ZetaLfdNummer = null;
                    PersonalBase.Save();
                }
                else {
                    throw new Exception(Sprachtools.Translate("Bei der Deaktivierung des Zeta-Melders ist ein Fehler aufgetreten: {0}", status.ToLongString()));
                }
                return true;
            }
            return false;
        }


        /// <summary>
        /// Liefert die Bezeichnung des Zeta-Melders
        /// </summary>
        public string GetUserBezeichnung(PersonalBase PersonalBase) {
            // Checked before Connect, so an unregistered person causes no server traffic.
            if (!PersonalBase.ZetaUserGuid.HasValue) {
                throw new Exception(Sprachtools.Translate("Der Benutzer '{0}' ist nicht registriert.", PersonalBase.VollName));
            }

            Connect();

            KVP result = ZeitClient.Do_GetPersonRecordEx(PersonalBase.ZetaUserGuid.Value, out var data, eTriState.True, eTriState.False);
            // On a broken pipe the client is dropped so the next Connect builds a new one; this
            // call still fails with the check below.
            if (result == NamedPipe_KVP.Status.BrokenPipe || result == NamedPipe_KVP.Status.PipeErrorDisconnectionForced) {
                ZeitClient = null;
            }
            else if (result == NamedPipe_KVP.Status.DatasetNotFound || (result == NamedPipe_KVP.Status.OK && data == null)) {
                // As in Connect for the mandant, the link is cleared and saved at once unless the
                // record is being edited.
                PersonalBase.SetModified();
                PersonalBase.ZetaUserGuid = null;
                PersonalBase.ZetaLfdNummer = null;
                if (!PersonalBase.Editiermodus) {
                    PersonalBase.QueryEditmode();
                    PersonalBase.Save();
                    PersonalBase.LeaveEditmode();
                }
                throw new FenvitoRecordNotFoundException(Sprachtools.Translate("Der Mitarbeiter '{0}' ist im Zeta nicht mehr registriert und wird daher getrennt.", PersonalBase.VollName));
            }

            if (result != NamedPipe_KVP.Status.OK) {
                throw new Exception("Fehler beim Abruf der Zeta-Melder-Bezeichnung: " + result.ToLongString());
            }

            // data is non-null here, because OK with null data was handled above.
            return data.Vollname;
        }

        // Tokens

        /// <summary>
        /// Fügt einen Token zu einem Melder hinzu.
        /// </summary>
        public void AddTokenToPerson(PersonalBase PersonalBase, ulong Token, SecurityElement SecurityElement) {
            if (!PersonalBase.ZetaUserGuid.HasValue) {
                throw new Exception(Sprachtools.Translate("Der Benutzer ist nicht registriert."));
            }

            Connect();

            if (ZeitClient == null) {
                throw new Exception(Sprachtools.Translate("Keine Verbindung zum Zeta-Server."));
            }

            KVP result = ZeitClient.Do_AddTokenToPerson(PersonalBase.ZetaUserGuid.Value, Token, SecurityElement, out var _);
            // A token already in use and a duplicate number are both reported as already
            // registered for a person.
            if (result == NamedPipe_KVP.Status.AccessCodeIsUsed || result == NamedPipe_KVP.Status.DuplicateNumber) {
                throw new Exception(Sprachtools.Translate("Dieser Token wurde bereits für eine meldende Person registriert."));
            }
            else if (result == NamedPipe_KVP.Status.AccessCodeIsLocked) {
                throw new Exception(Sprachtools.Translate("Dieser Token wurde gesperrt."));
            }
            else if (result != NamedPipe_KVP.Status.OK) {
                throw new Exception("Bei der Token-Registrierung ist ein Fehler aufgetreten: " + result.ToLongString());
            }
        }

        /// <summary>
        /// Entfernt den Zuordnung eines Tokens zu einem Melder.
        /// </summary>
        public bool RemoveTokenFromPerson(PersonalBase PersonalBase, Guid TokenGuid) {
            if (!PersonalBase.ZetaUserGuid.HasValue) {
                throw new Exception(Sprachtools.Translate("Der Benutzer ist nicht registriert."));
            }

            Connect();

            if (ZeitClient == null) {
                throw new Exception(Sprachtools.Translate("Keine Verbindung zum Zeta-Server."));
            }

            // Takes the token Guid first and the person Guid second; the method returns true or
            // throws, never false.
            KVP result = ZeitClient.Do_RemoveAccessCodePerson(TokenGuid, PersonalBase.ZetaUserGuid.Value);
            if (result != NamedPipe_KVP.Status.OK) {
                throw new Exception("Beim Entfernen des Tokens ist ein Fehler aufgetreten: " + result.ToLongString());
            }
            return true;
        }

        /// <summary>
        /// Leitet die Registrierung eines neuen Tokens ein (über das Zeta). Liefert eine Statusmeldung zurück.
        /// </summary>
        public string BeginRegisterToken(PersonalBase PersonalBase, out MessageTypeEnum MTE) {
            // Preset to Error so the out parameter already has a value on every throwing path.
            MTE = MessageTypeEnum.Error;

            if (!PersonalBase.ZetaUserGuid.HasValue) {
                throw new Exception(Sprachtools.Translate("Der Benutzer ist nicht registriert."));
            }

            Connect();

            if (ZeitClient == null) {
                throw new Exception(Sprachtools.Translate("Keine Verbindung zum Zeta-Server."));
            }

            KVP result = ZeitClient.Do_TriggerNewAccessCode(PersonalBase.ZetaUserGuid.Value, out var guid, out var qr_data, out var personData);
            if (result == NamedPipe_KVP.Status.OK) {
                MTE = MessageTypeEnum.Ok;
                // The first three characters of qr_data are dropped and the rest is shown as the
                // minutes; a five-character value leaves its last two characters, and fewer than
                // three characters would make Substring throw.
                return Sprachtools.Translate("Erfassen Sie bitte innerhalb der nächsten {0} Minuten am Terminal Ihren neuen Token.", qr_data.Substring(3, qr_data.Length - 3));
            }
            else if (result == NamedPipe_KVP.Status.AllLicensesInUse) {
                MTE = MessageTypeEnum.Hint;
                // personData.Aux is inserted as the total license count.
                return Sprachtools.Translate("Es ist keine freie Lizenz mehr verfügbar (0 von {0}).\r\nEs kann somit kein neuer Token erfasst werden.", personData.Aux);
            }
            else if (qr_data?.Length > 0) {
                MTE = MessageTypeEnum.Hint;
                return Sprachtools.Translate("Die Erfassung läuft bereits für Melder '{0}' (Mandant '{1}'). Das Timeout beträgt {2} Minuten.", personData.PersonName ?? "", personData.MandantName ?? "", qr_data.Substring(3, qr_data.Length - 3));
            }
            else {
                throw new Exception(Sprachtools.Translate("Bei der Registrierung des Tokens ist ein Fehler aufgetreten: {0}", result.ToLongString()));
            }
        }

        /// <summary>
        /// Bricht die Registrierung des Tokens ab, falls eine solche läuft.
        /// </summary>
        public void CancelRegisterToken() {
            Connect();

            if (ZeitClient == null) {
                throw new Exception(Sprachtools.Translate("Keine Verbindung zum Zeta-Server."));
            }

            // The result out parameter carries the reason when cancelling fails.
            if (!ZeitClient.Do_CancelTokenScan(out var result)) {
                throw new Exception(Sprachtools.Translate("Beim Abbruch der Token-Registrierung ist ein Fehler aufgetreten: {0}", result.ToLongString()));
            }
        }

        /// <summary>
        /// Liefert den Status der laufenden Registrierung: true - es läuft eine Registrierung, false - keine Registrierung läuft.
        /// </summary>
        public bool TokenRegisterPending(out string Timeout, out ZeitClient.MandantPersonData MandantPersonData) {
            Connect();

            if (ZeitClient == null) {
                throw new Exception(Sprachtools.Translate("Keine Verbindung zum Zeta-Server."));
            }

            KVP result = ZeitClient.Do_QueryTrigger4NewAccessCode(out Timeout, out MandantPersonData);
            // Busy means a registration is running; OK means none is, and any other status is an
            // error.
            if (result == NamedPipe_KVP.Status.Busy) {
                return true;
            }
            else if (result == NamedPipe_KVP.Status.OK) {
                return false;
            }
            else {
                throw new Exception("Beim Abfragen der Token-Registrierung ist ein Fehler aufgetreten: " + result.ToLongString());
            }
        }

        /// <summary>
        /// Liefert alle Tokens eines bestimmten Melders.
        /// </summary>
        public List<Protocol_AC01> GetTokens(PersonalBase PersonalBase, bool Active = true) {
            if (!PersonalBase.ZetaUserGuid.HasValue) {
                throw new Exception(Sprachtools.Translate("Der Benutzer ist nicht registriert."));
            }

            Connect();

            if (ZeitClient == null) {
                throw new Exception(Sprachtools.Translate("Keine Verbindung zum Zeta-Server."));
            }

            // Active uses the Ex query with True and False filters; otherwise the plain query with
            // Null filters returns the unfiltered records.
            KVP result = Active ?
                ZeitClient.Do_GetACP_RecordsEx(PersonalBase.ZetaUserGuid.Value, out var data, eTriState.True, eTriState.False) :
                ZeitClient.Do_GetACP_Records(PersonalBase.ZetaUserGuid.Value, out data, eTriState.Null, eTriState.Null);
            if (result != NamedPipe_KVP.Status.OK) {
                throw new Exception(Sprachtools.Translate("Beim Abruf der Zeta-Tokens ist ein Fehler aufgetreten: {0}", result.ToLongString()));
            }

            return data;
        }

        /// <summary>
        /// Lädt alle Events des Zeta-Mandanten
        /// </summary>
        public void LoadEvents(EventContext eventContext = EventContext.All, bool NurWennNötig = false) {
            // Reloads when forced, never loaded, or older than three hours; loaded at 09:00, a
            // call with NurWennNötig true at 11:59 keeps the cache, one at 12:01 reloads.
            if ((NurWennNötig == false) || (!this.eventsLoaded.HasValue) || this.eventsLoaded.Value.AddHours(3) < DateTime.Now) {
                // Cleared before the request, so after a failed load the list stays empty while
                // eventsLoaded keeps the previous time.
                ZetaEvents.Clear();

                Connect();

                RunWithTimeout(() => {
                    var result = ZeitClient.Do_GetEventListeEx(eventContext, out var data);
                    // A dropped pipe clears the client for the next Connect and then fails through
                    // the else branch below.
                    if (result == NamedPipe_KVP.Status.BrokenPipe || result == NamedPipe_KVP.Status.PipeErrorDisconnectionForced) {
                        ZeitClient = null;
                    }

                    if (result == NamedPipe_KVP.Status.OK) {
                        // Protected events are left out and the rest ordered by Position.
                        this.ZetaEvents = data.Where(w => !w.IsProtected).OrderBy(o => o.Position).ToList();
                        this.eventsLoaded = DateTime.Now;
                    }
                    else {
                        throw new Exception(Sprachtools.Translate("Beim Abruf der Zeta-Events ist ein Fehler aufgetreten: {0}", result.ToLongString()));
                    }
                }, 60);
            }
        }

        public Guid AddEvent(string EventName, short Position) {
            Connect();

            // The event is passed by ref so the server's assigned EventGuid can be returned below.
            var protocol_EVT = new Protocol_EVT1() {
                EventName = EventName,
                EventNr = 9999999,
                Position = Position,
            };
            if (!ZeitClient.Do_AddEvent(ref protocol_EVT, out var status)) {
                throw new Exception(Sprachtools.Translate("Beim Hinzufügen des Zeta-Events ist ein Fehler aufgetreten: {0}", status.ToLongString()));
            }

            // A forced reload with the default context refreshes ZetaEvents with the new event.
            LoadEvents();
            return protocol_EVT.EventGuid;
        }

        public void ChangeEvent(Guid EventGuid, string EventName, short Position) {
            Connect();

            // Only Guid, name and position are set; other fields keep their defaults.
            var protocol_EVT = new Protocol_EVT1() {
                EventGuid = EventGuid,
                EventName = EventName,
                Position = Position,
            };

            if (ZeitClient.Do_ChangeEvent(protocol_EVT, out var status)) {
                LoadEvents();
            }
            else if (status == NamedPipe_KVP.Status.ProtectedDataset) {
                throw new Exception(Sprachtools.Translate("Das Event ist geschützt, da es von einem anderen Mandanten erstellt wurde und nur von diesem bearbeitet werden kann."));
            }
            else {
                throw new Exception(Sprachtools.Translate("Bei der Änderung des Zeta-Events ist ein Fehler aufgetreten: {0}", status.ToLongString()));
            }
        }

        public void RemoveEvent(Guid EventGuid) {
            Connect();

            var protocol_EVT = new Protocol_EVT1() {
                EventGuid = EventGuid
            };
            // On success the cache is reloaded so ZetaEvents no longer lists the removed event.
            if (ZeitClient.Do_RemoveEvent(protocol_EVT, out var status)) {
                LoadEvents();
            }
            else if (status == NamedPipe_KVP.Status.ProtectedDataset) {
                throw new Exception(Sprachtools.Translate("Das Event ist geschützt, da es von einem anderen Mandanten erstellt wurde und nur von diesem bearbeitet werden kann."));
            }
            else {
                throw new Exception(Sprachtools.Translate("Beim Entfernen des Zeta-Events ist ein Fehler aufgetreten: {0}", status.ToLongString()));
            }
        }
    }
}
