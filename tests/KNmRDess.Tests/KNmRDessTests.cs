using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace KNmRDessBD.Tests
{
    public class KNmRDessTests : IClassFixture<Servidor>
    {
        readonly Servidor servidor;
        /// <summary>
        /// Passed by ref as OwnerData to the AS_ calls. The tests never set it, and the stub server
        /// never reads or writes it.
        /// </summary>
        object owner;

        public KNmRDessTests(Servidor servidor)
        {
            this.servidor = servidor;
        }

        static object[] Consultar(KNmRDess kNmRDess, params object[] sql)
        {
            object filas;
            string error;
            // The stub returns -1 only when SQLite throws, and its message becomes the assertion
            // text. A statement with no result columns gives a null array, so callers only index
            // the return value of queries.
            Assert.True(kNmRDess.EjecutarSQL(sql, out filas, out error) >= 0, error);
            return (object[])filas;
        }

        /// <summary>
        /// A statement that keeps the server busy for a few seconds; c holds the count.
        /// </summary>
        const string Lento = "WITH RECURSIVE c(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM c WHERE x < 20000000) ";

        /// <summary>
        /// Shortens the wait for the server's reply on the channel that kNmRDess holds.
        /// </summary>
        static void Esperar(KNmRDess kNmRDess, TimeSpan tiempo)
        {
            // Reads the private field "com" of KNmRDess by reflection and treats it as the WCF
            // channel. If that field is renamed or holds another type, this line throws.
            var canal = (IContextChannel)typeof(KNmRDess).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(kNmRDess);
            // Applies to every later call on this channel, not just the next one.
            canal.OperationTimeout = tiempo;
        }

        [Fact]
        public void ProgramLogin_DevuelveElResultadoYLosDatosDelServidor()
        {
            using var kNmRDess = new KNmRDess();
            kNmRDess.Set_Appserver("localhost", servidor.Puerto);
            Assert.Equal(0, kNmRDess.ProgramLogin(new object[] { "ana", "clave" }, out object datos, out _));
            // The stub answers a good login with the user name as the only element of pDataOUT.
            Assert.Equal(new object[] { "ana" }, datos);
        }

        [Fact]
        public void LoginRechazado_DevuelveUnoYUnaLlamadaSinLoginEsCOMException()
        {
            using var kNmRDess = new KNmRDess();
            kNmRDess.Set_Appserver("localhost", servidor.Puerto);
            Assert.Equal(1, kNmRDess.ProgramLogin(new object[] { "ana", "" }, out _, out string texto));
            Assert.NotEmpty(texto);
            // An empty password makes the stub return 1 without storing a user. Any later call
            // then hits Sesion's fault, whose text ends with the call's name.
            var error = Assert.Throws<COMException>(() => kNmRDess.Generic(new object[] { 1 }, out _));
            Assert.Contains("no ha iniciado: Generic", error.Message);
        }

        [Fact]
        public void Generic_DevuelveElResultadoYEnviaDBNullComoCadenaVacia()
        {
            using var kNmRDess = servidor.Conectar();
            Assert.Equal(2, kNmRDess.Generic(new object[] { 1, "a" }, out object salida));
            Assert.Equal(new object[] { 1, "a" }, salida);
            // The stub echoes its input and returns its length. A count of 1 and { "" } show that
            // KNmRDess sends a DBNull input as a one-element array holding an empty string.
            Assert.Equal(1, kNmRDess.Generic(DBNull.Value, out salida));
            Assert.Equal(new object[] { "" }, salida);
        }

        [Fact]
        public void EjecutarSQL_DevuelveResultadoFilasYError()
        {
            using var kNmRDess = servidor.Conectar();
            // CREATE changes no rows, so the total_changes() difference in the stub's Ejecutar is
            // 0.
            Assert.Equal(0, kNmRDess.EjecutarSQL(new object[] { "CREATE TABLE clientes (id INTEGER, nombre TEXT)" }, out _, out _));
            Assert.Equal(1, kNmRDess.EjecutarSQL(new object[] { "INSERT INTO clientes VALUES (@p0, @p1)", 7, "Luis" }, out _, out _));
            Assert.Equal(1, kNmRDess.EjecutarSQL(new object[] { "SELECT * FROM clientes" }, out object filas, out _));
            // An INTEGER column reads back from SQLite as Int64, hence 7L rather than 7.
            Assert.Equal(new object[] { 7L, "Luis" }, ((object[])filas)[0]);
            // The missing table raises a SqliteException, which the stub turns into -1 with the
            // SQLite message in pStError.
            Assert.Equal(-1, kNmRDess.EjecutarSQL(new object[] { "SELECT * FROM nada" }, out _, out string error));
            Assert.Contains("nada", error);
        }

        [Fact]
        public void BuscarFechaServidor_DevuelveElRelojDelServidor()
        {
            using var kNmRDess = servidor.Conectar();
            // Client and server run on the same machine, so the minute of slack only has to cover
            // the round trip.
            Assert.InRange(kNmRDess.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidas_GuardaLaSalida()
        {
            using var kNmRDess = servidor.Conectar();
            kNmRDess.ActualizarSalidas("NOM01");
            // The stub stores the session's user, "ana" from Conectar, beside the program code.
            // The code is bound here as @p0.
            Assert.Equal(new object[] { "ana" }, Consultar(kNmRDess, "SELECT usuario FROM salidas WHERE codigo = @p0", "NOM01")[0]);
        }

        [Fact]
        public void BuscarPathProgramaArreglo_DevuelveUnaRutaPorPrograma()
        {
            using var kNmRDess = servidor.Conectar();
            Consultar(kNmRDess, "INSERT INTO programas VALUES ('NOM02', 'nomina.exe')");
            kNmRDess.BuscarPathProgramaArreglo(new object[] { "X9", "NOM02" }, "", "", "", out object rutas);
            // A code with no row in programas gives an empty string, so the output keeps one entry
            // per input, in input order.
            Assert.Equal(new object[] { "", "nomina.exe" }, rutas);
        }

        [Fact]
        public void GenerarRMT_DevuelveElResultadoDelServidor()
        {
            using var kNmRDess = servidor.Conectar();
            int id = kNmRDess.GenerarRMT(new object[] { "A", 3 });
            // GenerarRMT returns the new rowid. The stub stores the inputs joined by commas, so {
            // "A", 3 } is saved as "A,3".
            Assert.Equal(new object[] { "A,3" }, Consultar(kNmRDess, "SELECT valores FROM rmt WHERE id = @p0", id)[0]);
        }

        [Fact]
        public void AsignaEmpresa_GuardaLaAsignacion()
        {
            using var kNmRDess = servidor.Conectar();
            kNmRDess.AsignaEmpresa(new object[] { "EMP7" });
            Assert.Equal(new object[] { "ana" }, Consultar(kNmRDess, "SELECT usuario FROM asignaciones WHERE empresa = 'EMP7'")[0]);
        }

        [Fact]
        public void AS_GetProviderNamesYAS_GetParams_DevuelvenLaRespuestaDelServidor()
        {
            using var kNmRDess = servidor.Conectar();
            Consultar(kNmRDess, "CREATE TABLE proveedores (codigo TEXT, nombre TEXT)");
            // The stub joins every table name in sorted order with commas, so earlier tests'
            // tables appear too; hence Contains rather than Equal.
            Assert.Contains("proveedores", ((string)kNmRDess.AS_GetProviderNames()).Split(','));
            Assert.Equal(new object[] { "codigo", "nombre" }, kNmRDess.AS_GetParams("proveedores", ref owner));
        }

        [Fact]
        public void AS_GetRecords_DevuelveFilasYRecsOutConParamsNormalizados()
        {
            using var kNmRDess = servidor.Conectar();
            Consultar(kNmRDess, "CREATE TABLE registros (id INTEGER, valor TEXT)");
            Consultar(kNmRDess, "INSERT INTO registros VALUES (1, 'a'), (2, 'b'), (3, 'c')");
            object parametros = DBNull.Value;
            // The stub builds SELECT * FROM the provider only when CommandText equals "". The
            // expected rows therefore rely on a null CommandText reaching it as "". A Count of 2
            // trims the three rows to two, and RecsOut reports 2.
            var filas = (object[])kNmRDess.AS_GetRecords("registros", 2, out int recsOut, 0, null, ref parametros, ref owner);
            Assert.Equal(2, recsOut);
            Assert.Equal(new object[] { 1L, "a" }, filas[0]);

            parametros = DBNull.Value;
            filas = (object[])kNmRDess.AS_GetRecords("registros", -1, out _, 0, "SELECT @p0", ref parametros, ref owner);
            // SELECT @p0 returning "" shows that a DBNull Params is bound as a single empty
            // string. A Count of -1 skips the trimming.
            Assert.Equal(new object[] { "" }, filas[0]);
            parametros = 2;
            filas = (object[])kNmRDess.AS_GetRecords("registros", -1, out _, 0, "SELECT valor FROM registros WHERE id = @p0", ref parametros, ref owner);
            Assert.Equal(new object[] { "b" }, filas[0]);
            // A scalar Params is bound as @p0, so id = 2 selects 'b'. The test expects the ref
            // argument to come back as an empty string afterwards.
            Assert.Equal("", parametros);
            parametros = new object[] { 1, 3 };
            kNmRDess.AS_GetRecords("registros", -1, out recsOut, 0, "SELECT id FROM registros WHERE id IN (@p0, @p1)", ref parametros, ref owner);
            // Array elements are bound in order as @p0 and @p1, so ids 1 and 3 give two rows.
            Assert.Equal(2, recsOut);
        }

        [Fact]
        public void AS_ApplyUpdates_DevuelveErrorCountYDBNullSinErrores()
        {
            using var kNmRDess = servidor.Conectar();
            Consultar(kNmRDess, "CREATE TABLE cambios (id INTEGER PRIMARY KEY, valor TEXT)");
            object delta = new object[] { new object[] { 1, "a" }, new object[] { 1, "b" } };
            // Both rows use primary key 1. The second INSERT fails, and the stub collects its
            // message in an object[], so ErrorCount is 1. MaxErrors is not read by the stub.
            Assert.IsType<object[]>(kNmRDess.AS_ApplyUpdates("cambios", delta, -1, out int errores, ref owner));
            Assert.Equal(1, errores);
            delta = new object[] { new object[] { 2, "c" } };
            // With no errors the stub returns null, which the test expects back from KNmRDess as
            // DBNull.Value.
            Assert.Equal(DBNull.Value, kNmRDess.AS_ApplyUpdates("cambios", delta, -1, out errores, ref owner));
            Assert.Equal(0, errores);
            // Row 1 from the first delta and row 2 from the second make two rows.
            Assert.Equal(2, Consultar(kNmRDess, "SELECT * FROM cambios").Length);
        }

        [Fact]
        public void AS_Execute_EjecutaElComandoEnElServidor()
        {
            using var kNmRDess = servidor.Conectar();
            Consultar(kNmRDess, "CREATE TABLE ejecutar (id INTEGER, valor TEXT)");
            Consultar(kNmRDess, "INSERT INTO ejecutar VALUES (1, 'viejo')");
            object parametros = new object[] { "nuevo", 1 };
            kNmRDess.AS_Execute("ejecutar", "UPDATE ejecutar SET valor = @p0 WHERE id = @p1", ref parametros, ref owner);
            // The stub replaces Params with the number of rows affected. One row matches id 1, and
            // the test expects that count back through the ref argument.
            Assert.Equal(1, parametros);
            Assert.Equal(new object[] { "nuevo" }, Consultar(kNmRDess, "SELECT valor FROM ejecutar")[0]);
        }

        [Fact]
        public void AS_DataRequestYAS_RowRequest_DevuelvenLaRespuestaDelServidor()
        {
            using var kNmRDess = servidor.Conectar();
            Assert.Equal(new object[] { "a", 1 }, kNmRDess.AS_DataRequest("datos", new object[] { "a", 1 }));
            // AS_DataRequest echoes Data, and a DBNull is sent as { "" }, as with Generic.
            Assert.Equal(new object[] { "" }, kNmRDess.AS_DataRequest("datos", DBNull.Value));
            Consultar(kNmRDess, "CREATE TABLE filas (id INTEGER, valor TEXT)");
            Consultar(kNmRDess, "INSERT INTO filas VALUES (5, 'cinco')");
            // The stub matches Row against the table's first column, here id, and returns the
            // first matching row. The 5 comes back as 5L.
            Assert.Equal(new object[] { 5L, "cinco" }, kNmRDess.AS_RowRequest("filas", 5, 0, ref owner));
        }

        [Fact]
        public void FallaDelServidor_EsCOMExceptionConSuTexto()
        {
            using var kNmRDess = servidor.Conectar();
            object parametros = DBNull.Value;
            // A null CommandText becomes SELECT * FROM "nada". The stub's AS_GetRecords does not
            // catch the SqliteException, so ManejadorFallas sends its message as a fault.
            var error = Assert.Throws<COMException>(() => kNmRDess.AS_GetRecords("nada", -1, out _, 0, null, ref parametros, ref owner));
            Assert.Contains("no such table: nada", error.Message);
        }

        [Fact]
        public void Dispose_CierraElCanal()
        {
            var kNmRDess = servidor.Conectar();
            kNmRDess.Dispose();
            var error = Assert.Throws<COMException>(() => kNmRDess.Generic(new object[] { 1 }, out _));
            // The text of the COMException is expected to name the exception raised by using the
            // closed channel.
            Assert.Contains("ObjectDisposedException", error.Message);
        }

        [Fact]
        public void TrasReiniciarElServidor_LasLlamadasQueReintentanVuelvenAEntrar()
        {
            using (var propio = new Servidor())
            {
                // Detener kills the process and Iniciar starts a new one on the same port. The new
                // process has an empty database and no logged-in sessions.
                var kNmRDess = propio.Conectar();
                propio.Detener();
                propio.Iniciar();
                // The stub refuses every call in a session that has not logged in. A success here
                // therefore means KNmRDess opened a new session and ran ProgramLogin again before
                // retrying.
                Assert.Equal(1, Consultar(kNmRDess, "SELECT 1").Length);
                propio.Detener();
                propio.Iniciar();
                object parametros = DBNull.Value;
                // An empty ProviderName is fine because the CommandText is given, so the stub
                // never builds its own SELECT.
                Assert.Equal(1, ((object[])kNmRDess.AS_GetRecords("", -1, out _, 0, "SELECT 1", ref parametros, ref owner)).Length);
                propio.Detener();
                propio.Iniciar();
                // Unlike EjecutarSQL and AS_GetRecords, these two calls are expected to fail after
                // a restart rather than reconnect.
                Assert.Throws<COMException>(() => kNmRDess.Generic(new object[] { 1 }, out _));
                Assert.Throws<COMException>(() => kNmRDess.AS_Execute("", "SELECT 1", ref parametros, ref owner));
            }
        }

        [Fact]
        public void TiempoAgotado_EjecutarSQLYAS_ApplyUpdatesSeInformanSinRepetirse()
        {
            // A server of its own, with every session opened first: after a call is abandoned, Mono
            // drops the next session that is opened.
            using (var propio = new Servidor())
            {
                using var kNmRDess = propio.Conectar();
                using var ocupado = propio.Conectar();
                using var otro = propio.Conectar();
                // The table is created through otro because kNmRDess is about to be abandoned
                // mid-call.
                Consultar(otro, "CREATE TABLE lentos (id INTEGER PRIMARY KEY, valor TEXT)");

                // The statement has run on the server when its reply times out.
                Esperar(kNmRDess, TimeSpan.FromSeconds(1));
                // Lento counts c up to 20,000,000, so the row inserted has id 20000000 and value
                // 'sql'. The reply times out after one second while the statement keeps running to
                // the end.
                var error = Assert.Throws<COMException>(() => kNmRDess.EjecutarSQL(new object[] { Lento + "INSERT INTO lentos SELECT count(*), 'sql' FROM c" }, out _, out _));
                Assert.Contains(typeof(TimeoutException).FullName, error.Message);
                // Exactly one row shows the statement ran and that the timed-out call was not sent
                // again.
                Assert.Single(Consultar(otro, "SELECT * FROM lentos"));

                // The delta is applied once the busy server gets to it, after its reply timed out.
                var ocupacion = Task.Run(() => Consultar(ocupado, Lento + "SELECT count(*) FROM c"));
                // Gives the slow query time to take the lock before the delta arrives.
                Thread.Sleep(500);
                Esperar(otro, TimeSpan.FromSeconds(1));
                object delta = new object[] { new object[] { 1, "delta" } };
                error = Assert.Throws<COMException>(() => otro.AS_ApplyUpdates("lentos", delta, -1, out _, ref owner));
                Assert.Contains(typeof(TimeoutException).FullName, error.Message);
                ocupacion.Wait();
                // The row with id 20000000 from before plus id 1 'delta' make two. So the delta
                // was applied exactly once, after its reply had already timed out.
                Assert.Equal(2, Consultar(ocupado, "SELECT * FROM lentos").Length);
            }
        }

        [Fact]
        public void ConElServidorDetenido_ElLoginDevuelveUnoYLasLlamadasSonCOMException()
        {
            using (var propio = new Servidor())
            {
                // Both clients log in while the server is still up.
                var kNmRDess = propio.Conectar();
                var reintenta = propio.Conectar();
                propio.Detener();
                // The second failure on the dead connection leaves the channel faulted.
                Assert.Throws<COMException>(() => kNmRDess.Generic(new object[] { 1 }, out _));
                Assert.Throws<COMException>(() => kNmRDess.Generic(new object[] { 1 }, out _));
                kNmRDess.Dispose();
                // A second client fails as well, since no server is listening to reconnect to.
                Assert.Throws<COMException>(() => reintenta.EjecutarSQL(new object[] { "SELECT 1" }, out _, out _));
                var nuevo = new KNmRDess();
                nuevo.Set_Appserver("localhost", propio.Puerto);
                // Against a stopped server, ProgramLogin is expected to report failure as 1 with a
                // message rather than throw.
                Assert.Equal(1, nuevo.ProgramLogin(new object[] { "ana", "clave" }, out _, out string texto));
                Assert.NotEmpty(texto);
            }
        }
    }
}
