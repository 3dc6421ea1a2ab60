/*
 * Runs ZetaClient against an in-process ZetaServer, which is started for each test instance with a
 * shared secret. The constructor clears the mandant GUID in the PersonalEinrichtung settings, and
 * Dispose stops whichever server is current. Clients come from NeuerClient, which skips the
 * licensed constructor; MitMandant then registers a mandant, and Melder registers a reporter on
 * top of that. The tests cover connecting, registering and renaming mandants and reporters, tokens
 * and token capture, events, and reading sent records back by running number. State is shared
 * through ZetaClient's static members and the settings object, so clearing
 * einrichtung.ZetaMandantGuid lets another mandant be registered within the same test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml.Serialization;
using DatabaseLibrary.Base;
using Daten;
using Daten.Basis.ZETA;
using Logik.Mgmt;
using PersonalModul;
using PersonalModul.PersonalEinrichtung;
using Stubs;
using Xunit;

namespace ZetaClientTests {
    /// <summary>
    /// Each test runs against its own Zeta server stand-in, started in-process.
    /// </summary>
    public class ZetaClientTests : IDisposable {
        /// <summary>
        /// Secret handed to the server at start; a client connects only while the server runs with
        /// this value, as ConnectVerweigertEinFalschesKennwort shows by restarting with another
        /// one.
        /// </summary>
        const string Secret = "ZETA_PIPE_SECRET_PLACEHOLDER";
        /// <summary>
        /// Not readonly because two tests stop the server and start a replacement; Dispose then
        /// stops the replacement.
        /// </summary>
        ZetaServer server = ZetaServer.Start(Secret);
        /// <summary>
        /// Settings object whose saved file at Pfad is read back in two tests to check what the
        /// client persisted.
        /// </summary>
        readonly PersonalEinrichtung einrichtung = PersonalEinrichtung.GetPersonalEinrichtung();

        public ZetaClientTests() {
            // Clearing and saving the GUID means each test starts with no registered mandant,
            // either in memory or in the settings file.
            einrichtung.ZetaMandantGuid = null;
            einrichtung.Save();
        }

        public void Dispose() {
            server.Dispose();
        }

        // Tests begin behind the licence check: the client is made without its constructor, which
        // would refuse it, and gets what the constructor's initialisers set.
        static ZetaClient NeuerClient() {
            var client = (ZetaClient)FormatterServices.GetUninitializedObject(typeof(ZetaClient));
            // Fills ZetaEvents with the empty list the initialisers would have created, since the
            // event tests read it directly.
            typeof(ZetaClient).GetProperty(nameof(ZetaClient.ZetaEvents)).SetValue(client, new List<Protocol_LST1>());
            return client;
        }

        static ZetaClient MitMandant(string MandantName = "Mandant") {
            var client = NeuerClient();
            // Registers a new mandant under the given name and binds the static client state to
            // it.
            client.ConfigMandant(MandantName);
            return client;
        }

        static PersonalBase Melder(ZetaClient Client, string Name) {
            var personal = new PersonalBase { VollName = Name };
            // ConfigUser sets ZetaUserGuid on the passed record, so the returned PersonalBase
            // carries its registration.
            Client.ConfigUser(personal, Name);
            return personal;
        }

        [Fact]
        public void KonstruktorVerweigertOhneLizenz() {
            // No licence is present here, so the public constructor must throw.
            Assert.False(ZetaClient.HasLizenz);
            var ex = Assert.Throws<Exception>(() => new ZetaClient());
            Assert.Equal("Sie haben keine Lizenz für 'Zeta-Mandanten-Client' erworben.", ex.Message);
        }

        [Fact]
        public void RunWithTimeoutBrichtAbUndReichtAusnahmenWeiter() {
            var client = NeuerClient();
            // The second argument is the timeout in seconds; a result that arrives in time is
            // returned unchanged.
            Assert.Equal(5, client.RunWithTimeout(() => 5, 1));
            // Sleeping 3000 ms exceeds the one-second limit, so the call ends with an exception
            // naming that limit.
            var timeout = Assert.Throws<Exception>(() => client.RunWithTimeout(() => Thread.Sleep(3000), 1));
            Assert.Contains("Timeout von 1 Sekunden", timeout.Message);
            var fehler = new InvalidOperationException("Fehler der Funktion");
            // A failure inside the function is rethrown as the same instance, not wrapped.
            Assert.Same(fehler, Assert.Throws<InvalidOperationException>(() => client.RunWithTimeout(() => throw fehler)));
        }

        [Fact]
        public void ConnectWähltDenMandantenUndDisconnectTrennt() {
            var client = NeuerClient();
            // Connecting before any mandant is registered is refused.
            Assert.Equal("Der Mandant ist nicht registriert.", Assert.Throws<Exception>(() => client.Connect()).Message);
            client.ConfigMandant("Mandant");
            // ReConnect hands back the ZeitClient it stores, bound to the registered mandant's
            // GUID.
            client.ReConnect(out var zeitClient);
            Assert.Same(client.ZeitClient, zeitClient);
            Assert.Equal(ZetaClient.ZetaMandantGuid, zeitClient.MandantGuid);
            // Disposing the client drops its ZeitClient.
            client.Dispose();
            Assert.Null(client.ZeitClient);
        }

        [Fact]
        public void ConnectVerweigertEinFalschesKennwort() {
            server.Dispose();
            server = ZetaServer.Start("anderes Kennwort");
            // Connect(false) against a server with another secret fails, and the message carries
            // both the outer and the server-side reason.
            var ex = Assert.Throws<Exception>(() => NeuerClient().Connect(false));
            Assert.Contains("Verbindung zum Zeta-Server fehlgeschlagen.", ex.Message);
            Assert.Contains("Der Zeta-Server hat die Verbindung getrennt.", ex.Message);
        }

        [Fact]
        public void ConfigMandantRegistriertUndBenenntUm() {
            var client = NeuerClient();
            Assert.True(client.ConfigMandant("Alt"));
            Assert.True(ZetaClient.MandantRegistriert);
            Assert.Equal("Alt", client.GetMandantBezeichnung());
            // A second call with a mandant already registered returns false and only renames it.
            Assert.False(client.ConfigMandant("Neu"));
            Assert.Equal("Neu", client.GetMandantBezeichnung());
            // The registration is saved in the settings file.
            using (var datei = File.OpenRead(einrichtung.Pfad)) {
                // The GUID read back from the settings file must equal the client's in-memory one.
                Assert.Equal(ZetaClient.ZetaMandantGuid, ((PersonalEinrichtung)new XmlSerializer(typeof(PersonalEinrichtung)).Deserialize(datei)).ZetaMandantGuid);
            }
        }

        [Fact]
        public void ConfigMandantVerweigertBeiVorhandenemNamenOderGeändertemDatensatz() {
            MitMandant("Mandant");
            // Clearing the GUID makes the next ConfigMandant try a fresh registration, which
            // clashes with the existing name.
            einrichtung.ZetaMandantGuid = null;
            Assert.Equal("Der Zeta-Mandant 'Mandant' existiert bereits.", Assert.Throws<Exception>(() => NeuerClient().ConfigMandant("Mandant")).Message);
            // Unsaved changes to the settings make ConfigMandant refuse before registering
            // anything.
            einrichtung.SetModified();
            Assert.Contains("Änderungen an der Einrichtung", Assert.Throws<Exception>(() => NeuerClient().ConfigMandant("Zweiter")).Message);
            Assert.False(ZetaClient.MandantRegistriert);
        }

        [Fact]
        public void NeuStartDesServersTrenntDenUnbekanntenMandanten() {
            var client = MitMandant();
            // A restarted server no longer knows the mandant registered before.
            server.Dispose();
            server = ZetaServer.Start(Secret);
            // Connecting then throws the record-not-found exception while ZeitClient stays set;
            // the client clears the GUID and saves the settings, so Modified is false and the file
            // holds null.
            Assert.Throws<FenvitoRecordNotFoundException>(() => client.Connect());
            Assert.NotNull(client.ZeitClient);
            Assert.False(einrichtung.Modified);
            using (var datei = File.OpenRead(einrichtung.Pfad)) {
                Assert.Null(((PersonalEinrichtung)new XmlSerializer(typeof(PersonalEinrichtung)).Deserialize(datei)).ZetaMandantGuid);
            }
        }

        [Fact]
        public void ConfigUserRegistriertUndBenenntUm() {
            var client = MitMandant();
            var personal = new PersonalBase { VollName = "Erika Muster" };
            // True marks a new registration; the GUID is set and the record is saved, so Modified
            // is false afterwards.
            Assert.True(client.ConfigUser(personal, "Erika Muster"));
            Assert.NotNull(personal.ZetaUserGuid);
            Assert.False(personal.Modified);
            Assert.Equal("Erika Muster", client.GetUserBezeichnung(personal));
            // Calling again for the same record returns false and renames the reporter.
            Assert.False(client.ConfigUser(personal, "Erika Beispiel"));
            Assert.Equal("Erika Beispiel", client.GetUserBezeichnung(personal));
        }

        [Fact]
        public void ConfigUserVerweigertBeiVorhandenemNamenOderGeändertemDatensatz() {
            var client = MitMandant();
            Melder(client, "Erika Muster");
            var zweiter = new PersonalBase { VollName = "Erika Muster" };
            // A second record cannot register a reporter under a name that is already taken.
            Assert.Equal("Der Zeta-Melder 'Erika Muster' existiert bereits.", Assert.Throws<Exception>(() => client.ConfigUser(zweiter, "Erika Muster")).Message);
            zweiter.SetModified();
            // A modified record is refused, and its GUID stays null.
            Assert.Contains("Änderungen am Personal", Assert.Throws<Exception>(() => client.ConfigUser(zweiter, "Max Muster")).Message);
            Assert.Null(zweiter.ZetaUserGuid);
        }

        [Fact]
        public void DeactivateUserEntferntTokensUndTrennt() {
            var client = MitMandant();
            var personal = Melder(client, "Erika Muster");
            var guid = personal.ZetaUserGuid.Value;
            client.AddTokenToPerson(personal, 4711, null);
            // The first deactivation returns true and clears the GUID; a second one has no GUID to
            // act on and returns false.
            Assert.True(client.DeactivateUser(personal));
            Assert.Null(personal.ZetaUserGuid);
            Assert.False(client.DeactivateUser(personal));
            var früher = new PersonalBase { ZetaUserGuid = guid };
            // A record holding only the old GUID still finds the token, with false including
            // inactive tokens, which is now marked inactive.
            Assert.False(client.GetTokens(früher, false).Single().Aktiv);
            // With ForceNew a second reporter of the same name is registered beside the inactive one.
            Assert.True(client.ConfigUser(personal, "Erika Muster", true));
            Assert.NotEqual(guid, personal.ZetaUserGuid);
        }

        [Fact]
        public void GetUserBezeichnungTrenntEinenAnderswoDeaktiviertenMelder() {
            var client = MitMandant();
            var personal = Melder(client, "Erika Muster");
            // A second client deactivates the reporter using only its GUID.
            NeuerClient().DeactivateUser(new PersonalBase { ZetaUserGuid = personal.ZetaUserGuid });
            // The first client then fails on the lookup, clears the GUID and leaves the record
            // unmodified.
            Assert.Throws<FenvitoRecordNotFoundException>(() => client.GetUserBezeichnung(personal));
            Assert.Null(personal.ZetaUserGuid);
            Assert.False(personal.Modified);
        }

        [Fact]
        public void TokensHinzufügenAuflistenUndEntfernen() {
            var client = MitMandant();
            var personal = Melder(client, "Erika Muster");
            client.AddTokenToPerson(personal, 1, null);
            client.AddTokenToPerson(personal, 2, null);
            var token = client.GetTokens(personal).Single(t => t.Nummer == 1);
            Assert.True(client.RemoveTokenFromPerson(personal, token.Guid));
            // Without an argument GetTokens lists only active tokens; with false it also lists the
            // removed one, giving 2.
            Assert.Equal(new ulong[] { 2 }, client.GetTokens(personal).Select(t => t.Nummer));
            Assert.Equal(2, client.GetTokens(personal, false).Count);
        }

        [Fact]
        public void AddTokenToPersonVerweigertEinenVergebenenToken() {
            var client = MitMandant();
            var erika = Melder(client, "Erika Muster");
            var max = Melder(client, "Max Muster");
            client.AddTokenToPerson(erika, 4711, null);
            // Token 4711 already belongs to Erika, so assigning it to Max is refused, and so is
            // assigning it to Erika again.
            Assert.Equal("Dieser Token wurde bereits für eine meldende Person registriert.", Assert.Throws<Exception>(() => client.AddTokenToPerson(max, 4711, null)).Message);
            Assert.Throws<Exception>(() => client.AddTokenToPerson(erika, 4711, null));
            Assert.Empty(client.GetTokens(max));
        }

        [Fact]
        public void TokenRegistrierungBeginntLäuftUndWirdAbgebrochen() {
            var client = MitMandant();
            var erika = Melder(client, "Erika Muster");
            // Nothing is pending before BeginRegisterToken runs.
            Assert.False(client.TokenRegisterPending(out _, out _));
            Assert.Equal("Erfassen Sie bitte innerhalb der nächsten 5 Minuten am Terminal Ihren neuen Token.", client.BeginRegisterToken(erika, out var mte));
            Assert.Equal(MessageTypeEnum.Ok, mte);
            // The pending capture reports its timeout as the string "5" and the reporter it was
            // started for.
            Assert.True(client.TokenRegisterPending(out var timeout, out var daten));
            Assert.Equal("5", timeout);
            Assert.Equal("Erika Muster", daten.PersonName);
            // A second registration is refused while the first runs.
            var max = Melder(client, "Max Muster");
            Assert.Equal("Die Erfassung läuft bereits für Melder 'Erika Muster' (Mandant 'Mandant'). Das Timeout beträgt 5 Minuten.", client.BeginRegisterToken(max, out mte));
            // A refused second start is reported as Hint rather than Ok.
            Assert.Equal(MessageTypeEnum.Hint, mte);
            client.CancelRegisterToken();
            Assert.False(client.TokenRegisterPending(out _, out _));
        }

        [Fact]
        public void EventsAnlegenÄndernUndEntfernen() {
            var client = MitMandant();
            var zweites = client.AddEvent("Pause", 2);
            // The list is ordered by the number passed: "Pause" was added with 2 and "Dienstgang"
            // with 1, so "Dienstgang" comes first.
            var erstes = client.AddEvent("Dienstgang", 1);
            Assert.Equal(new[] { erstes, zweites }, client.ZetaEvents.Select(e => e.EventGuid));
            // Changing the number to 0 moves "Mittagspause" ahead of "Dienstgang", which has 1.
            client.ChangeEvent(zweites, "Mittagspause", 0);
            Assert.Equal(new[] { "Mittagspause", "Dienstgang" }, client.ZetaEvents.Select(e => e.EventName));
            client.RemoveEvent(erstes);
            Assert.Equal(new[] { zweites }, client.ZetaEvents.Select(e => e.EventGuid));
        }

        [Fact]
        public void EventsEinesAnderenMandantenSindGeschützt() {
            var fremdes = MitMandant("Erster").AddEvent("Pause", 1);
            // Clearing the GUID lets a second mandant register, which cannot see the first
            // mandant's events.
            einrichtung.ZetaMandantGuid = null;
            var client = MitMandant("Zweiter");
            client.LoadEvents();
            Assert.Empty(client.ZetaEvents);
            // Changing or removing another mandant's event is refused with a message saying it is
            // protected.
            Assert.Contains("geschützt", Assert.Throws<Exception>(() => client.ChangeEvent(fremdes, "Mittag", 1)).Message);
            Assert.Contains("geschützt", Assert.Throws<Exception>(() => client.RemoveEvent(fremdes)).Message);
        }

        [Fact]
        public void LoadEventsNurWennNötigBehältSeineListe() {
            var client = MitMandant();
            client.AddEvent("Pause", 1);
            // A second client shares the static mandant GUID and adds an event the first client's
            // list does not yet hold.
            NeuerClient().AddEvent("Dienstgang", 2);
            // NurWennNötig keeps the list that is already loaded, so it still has one entry until
            // a full LoadEvents reads both.
            client.LoadEvents(NurWennNötig: true);
            Assert.Single(client.ZetaEvents);
            client.LoadEvents();
            Assert.Equal(2, client.ZetaEvents.Count);
        }

        [Fact]
        public void SendEventUndGetDatenAbLaufenderNummer() {
            var client = MitMandant();
            var personal = Melder(client, "Erika Muster");
            var guid = personal.ZetaUserGuid.Value;
            var pause = client.AddEvent("Pause", 1);
            client.SendEvent(guid, pause, ZeitRecordTyp.Kommen);
            client.SendEvent(guid, pause, ZeitRecordTyp.Gehen);
            // GetDaten returns records from the given running number onward: from 1 it returns 1
            // and 2, and from 2 it returns only the Gehen record.
            Assert.Equal(new[] { 1, 2 }, client.GetDaten(guid, 1).Select(d => d.LfdNr));
            var gehen = client.GetDaten(guid, 2).Single();
            Assert.Equal(ZeitRecordTyp.Gehen, gehen.ZeitRecordTyp);
            Assert.Equal(pause, gehen.EventGuid);
        }
    }
}
