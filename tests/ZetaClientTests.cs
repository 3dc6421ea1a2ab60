using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using Daten.Basis.ZETA;
using Logik.Mgmt;
using Xunit;

namespace ZetaClientTests {
    public class ZetaClientTests {
        // Tests begin behind the licence check: the client is made without its constructor, which
        // would refuse it, and gets what the constructor's initialisers set.
        static ZetaClient NeuerClient() {
            var client = (ZetaClient)FormatterServices.GetUninitializedObject(typeof(ZetaClient));
            typeof(ZetaClient).GetProperty(nameof(ZetaClient.ZetaEvents)).SetValue(client, new List<Protocol_LST1>());
            return client;
        }

        [Fact]
        public void KonstruktorVerweigertOhneLizenz() {
            Assert.False(ZetaClient.HasLizenz);
            var ex = Assert.Throws<Exception>(() => new ZetaClient());
            Assert.Equal("Sie haben keine Lizenz für 'Zeta-Mandanten-Client' erworben.", ex.Message);
        }

        [Fact]
        public void RunWithTimeoutBrichtAbUndReichtAusnahmenWeiter() {
            var client = NeuerClient();
            Assert.Equal(5, client.RunWithTimeout(() => 5, 1));
            var timeout = Assert.Throws<Exception>(() => client.RunWithTimeout(() => Thread.Sleep(3000), 1));
            Assert.Contains("Timeout von 1 Sekunden", timeout.Message);
            var fehler = new InvalidOperationException("Fehler der Funktion");
            Assert.Same(fehler, Assert.Throws<InvalidOperationException>(() => client.RunWithTimeout(() => throw fehler)));
        }
    }
}
