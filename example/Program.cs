// Uses the Zeta client as the personnel module would: mono Example.exe <Mandant> <Melder>
using System;
using Logik.Mgmt;
using PersonalModul;

namespace Example {
    static class Program {
        static void Main(string[] args) {
            try {
                // The client is disposed when this block ends, even if a call inside throws, so
                // the catch below runs after disposal.
                using (var client = new ZetaClient()) {
                    Console.WriteLine(client.ConfigMandant(args[0]) ? "Mandant registriert" : "Mandant umbenannt");
                    Console.WriteLine("Mandant: " + client.GetMandantBezeichnung());
                    // The record starts with a fresh Guid and a null ZetaUserGuid.
                    var personal = new PersonalBase { VollName = args[1] };
                    Console.WriteLine(client.ConfigUser(personal, args[1]) ? "Melder registriert: " + personal.ZetaUserGuid : "Melder umbenannt");
                    client.LoadEvents();
                    client.ZetaEvents.ForEach(e => Console.WriteLine($"Event {e.Position}: {e.EventName}"));
                }
            }
            catch (Exception ex) {
                // A missing command-line argument also lands here, as IndexOutOfRangeException
                // from args.
                Console.WriteLine(ex.Message);
            }
        }
    }
}
