// Stand-in for the application server behind IAppServerWcf, which can't be had here: a WCF
// service over net.tcp whose answers are computed from the caller's input and one in-memory
// SQLite database for the process. Run with mono: AppServer.exe PORT
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using Mono.Data.Sqlite;

using KNmRDessBD.ServiceReference;

namespace AppServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class AppServerWcf : IAppServerWcf
    {
        static SqliteConnection conexion;

        string usuario;

        static void Main(string[] args)
        {
            conexion = new SqliteConnection("Data Source=:memory:");
            conexion.Open();
            Ejecutar("CREATE TABLE salidas (codigo TEXT, usuario TEXT);" +
                "CREATE TABLE programas (codigo TEXT, ruta TEXT);" +
                "CREATE TABLE rmt (id INTEGER PRIMARY KEY, valores TEXT);" +
                "CREATE TABLE asignaciones (usuario TEXT, empresa TEXT)", null, out _);

            string direccion = "net.tcp://localhost:" + args[0] + "/IAppServerWcf";
            var host = new ServiceHost(typeof(AppServerWcf));
            var endpoint = host.AddServiceEndpoint(typeof(IAppServerWcf), new NetTcpBinding(SecurityMode.None), direccion);
            // Mono's dispatcher ignores [ServiceKnownType], so object[] is given to each serializer.
            foreach (var operacion in endpoint.Contract.Operations)
            {
                operacion.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operacion.Behaviors.Add(new SerializadorObjetos(operacion));
            }
            host.Description.Behaviors.Add(new ManejadorFallas());
            host.Open();
            Console.WriteLine("AppServer escuchando en " + direccion);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Runs sql with valores bound as @p0, @p1, ...; returns the rows, or null when the
        /// statement returns no columns, and the rows affected.
        /// </summary>
        static List<object[]> Ejecutar(string sql, object[] valores, out int afectadas)
        {
            lock (conexion)
            {
                // total_changes() before and after, as SQLite keeps the last count across a CREATE.
                using (var cambios = new SqliteCommand("SELECT total_changes()", conexion))
                using (var comando = new SqliteCommand(sql, conexion))
                {
                    long antes = (long)cambios.ExecuteScalar();
                    for (int i = 0; valores != null && i < valores.Length; i++)
                        comando.Parameters.AddWithValue("@p" + i, valores[i]);
                    using (var lector = comando.ExecuteReader())
                    {
                        List<object[]> filas = null;
                        if (lector.FieldCount > 0)
                        {
                            filas = new List<object[]>();
                            while (lector.Read())
                            {
                                object[] fila = new object[lector.FieldCount];
                                for (int i = 0; i < fila.Length; i++)
                                    fila[i] = lector.IsDBNull(i) ? null : lector.GetValue(i);
                                filas.Add(fila);
                            }
                        }
                        lector.Close();
                        afectadas = (int)((long)cambios.ExecuteScalar() - antes);
                        return filas;
                    }
                }
            }
        }

        /// <summary>
        /// Prints the call and refuses it, as a fault, in a session that has not logged in.
        /// </summary>
        void Sesion(string llamada)
        {
            Console.WriteLine(llamada);
            if (usuario == null)
                throw new FaultException("La sesión no ha iniciado: " + llamada);
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Console.WriteLine("ProgramLogin");
            pDataOUT = null;
            pStError = "";
            if (pDataIN.Length < 2 || string.IsNullOrEmpty(pDataIN[0] as string) || string.IsNullOrEmpty(pDataIN[1] as string))
            {
                pStError = "Usuario o clave no válidos";
                return 1;
            }
            usuario = (string)pDataIN[0];
            pDataOUT = new object[] { usuario };
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Sesion("Generic");
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Sesion("EjecutarSQL");
            pDataOUT = null;
            pStError = "";
            object[] valores = new object[pDataIN.Length - 1];
            Array.Copy(pDataIN, 1, valores, 0, valores.Length);
            try
            {
                int afectadas;
                List<object[]> filas = Ejecutar((string)pDataIN[0], valores, out afectadas);
                if (filas == null)
                    return afectadas;
                pDataOUT = filas.ToArray<object>();
                return filas.Count;
            }
            catch (SqliteException error)
            {
                pStError = error.Message;
                return -1;
            }
        }

        public DateTime BuscarFechaServidor()
        {
            Sesion("BuscarFechaServidor");
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Sesion("ActualizarSalidas");
            Ejecutar("INSERT INTO salidas VALUES (@p0, @p1)", new object[] { pStCodProg, usuario }, out _);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Sesion("BuscarPathProgramaArreglo");
            pDataOUT = new object[pArrPrograma.Length];
            for (int i = 0; i < pArrPrograma.Length; i++)
            {
                List<object[]> filas = Ejecutar("SELECT ruta FROM programas WHERE codigo = @p0", new object[] { pArrPrograma[i] }, out _);
                pDataOUT[i] = filas.Count > 0 ? filas[0][0] : "";
            }
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Sesion("GenerarRMT");
            string sql = "INSERT INTO rmt (valores) VALUES (@p0); SELECT last_insert_rowid()";
            return Convert.ToInt32(Ejecutar(sql, new object[] { string.Join(",", pDataIN) }, out _)[0][0]);
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Sesion("AsignaEmpresa");
            Ejecutar("INSERT INTO asignaciones VALUES (@p0, @p1)", new object[] { usuario, pDataIN[0] }, out _);
        }

        public object AS_GetProviderNames()
        {
            Sesion("AS_GetProviderNames");
            var nombres = new List<string>();
            foreach (object[] fila in Ejecutar("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name", null, out _))
                nombres.Add((string)fila[0]);
            return string.Join(",", nombres);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Sesion("AS_GetParams");
            return Columnas(ProviderName);
        }

        static object[] Columnas(string ProviderName)
        {
            var columnas = new List<object>();
            foreach (object[] fila in Ejecutar("PRAGMA table_info(\"" + ProviderName + "\")", null, out _))
                columnas.Add(fila[1]);
            return columnas.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Sesion("AS_GetRecords");
            if (CommandText == "")
                CommandText = "SELECT * FROM \"" + ProviderName + "\"";
            List<object[]> filas = Ejecutar(CommandText, Params, out _);
            if (Count >= 0 && filas.Count > Count)
                filas.RemoveRange(Count, filas.Count - Count);
            RecsOut = filas.Count;
            return filas.ToArray<object>();
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Sesion("AS_ApplyUpdates");
            var errores = new List<object>();
            foreach (object[] fila in (object[])Delta)
            {
                var marcas = new string[fila.Length];
                for (int i = 0; i < fila.Length; i++)
                    marcas[i] = "@p" + i;
                try
                {
                    Ejecutar("INSERT INTO \"" + ProviderName + "\" VALUES (" + string.Join(", ", marcas) + ")", fila, out _);
                }
                catch (SqliteException error)
                {
                    errores.Add(error.Message);
                }
            }
            ErrorCount = errores.Count;
            return errores.Count == 0 ? null : errores.ToArray();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Sesion("AS_Execute");
            object[] valores = Params as object[] ?? new object[] { Params };
            int afectadas;
            Ejecutar(CommandText, valores, out afectadas);
            Params = afectadas;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Sesion("AS_RowRequest");
            string sql = "SELECT * FROM \"" + ProviderName + "\" WHERE \"" + Columnas(ProviderName)[0] + "\" = @p0";
            List<object[]> filas = Ejecutar(sql, new object[] { Row }, out _);
            return filas.Count > 0 ? filas[0] : null;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Sesion("AS_DataRequest");
            return Data;
        }
    }

    /// <summary>
    /// Serializer behavior that passes object[] as a known type, as Mono's dispatcher ignores [ServiceKnownType].
    /// </summary>
    class SerializadorObjetos : DataContractSerializerOperationBehavior
    {
        public SerializadorObjetos(OperationDescription operacion) : base(operacion) { }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            var tipos = new List<Type>(knownTypes);
            tipos.Add(typeof(object[]));
            return base.CreateSerializer(type, name, ns, tipos);
        }
    }

    /// <summary>
    /// Turns an exception into a fault with its text, related to the request so that the client
    /// can match it; Mono sends none that .NET's client can match.
    /// </summary>
    class ManejadorFallas : IErrorHandler, IServiceBehavior
    {
        public bool HandleError(Exception error)
        {
            return true;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            MessageFault falla = MessageFault.CreateFault(new FaultCode("Sender"), error.Message);
            fault = Message.CreateMessage(version, falla, "http://kactus/IKNmRDessWCF/Fault");
            fault.Headers.RelatesTo = OperationContext.Current.IncomingMessageHeaders.MessageId;
        }

        public void ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase host)
        {
            foreach (ChannelDispatcher despachador in host.ChannelDispatchers)
                despachador.ErrorHandlers.Add(this);
        }

        public void AddBindingParameters(ServiceDescription description, ServiceHostBase host,
            Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters) { }

        public void Validate(ServiceDescription description, ServiceHostBase host) { }
    }
}
