/*
 * Exposes a WCF application-server client to COM callers, covering both the IAppServer members and
 * a set of utility calls, and forwards each call to the channel held in com. Set_Appserver must
 * run first: it records the endpoint and builds the channel. ProgramLogin records its input so
 * that InicializaServer can rebuild the channel and replay the same login after a communication
 * failure. Each method turns COM variants such as DBNull or a single value into the object[] the
 * service contract expects. Each method turns service errors into COMException; some retry once
 * after reconnecting, while others report the fixed inactivity text held in MensajeInactividad.
 */
using System;
using Midas;
using System.Runtime.InteropServices;
using System.ServiceModel;

using KNmRDessBD.ServiceReference;
using KactusDiscovery;

namespace KNmRDessBD
{
    /// <summary>
    /// Dual COM interface for the utility calls; the AS_ calls reach COM through IAppServer, which
    /// the class also implements. Registered clients bind to this GUID, so changing it or
    /// reordering members breaks existing callers.
    /// </summary>
    [ComVisible(true),
    GuidAttribute("D6AECA7F-211C-4364-BB98-4A2D7BB0CBE5"),
    InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IKNmRDess
    {
        /// <summary>
        /// Must be called before any other member, because every other member goes through the
        /// channel this call creates.
        /// </summary>
        void Set_Appserver(string servidor, string puerto);
        /// <summary>
        /// A result of 1 means the login failed and p_txtError holds the reason; InicializaServer
        /// relies on this code.
        /// </summary>
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);

        DateTime BuscarFechaServidor();

        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua,
            out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
    /// <summary>
    /// ProgId and class GUID are what COM clients use to create the object, so both must stay
    /// stable once the component is registered.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual),
    ComVisible(true),
    ProgId("KNmRDessBD.KNmRDess"),
    GuidAttribute("31EDF220-E49F-4FDF-B93A-AC2B0372D281")]
    public class KNmRDess : IKNmRDess, IAppServer, IDisposable
    {
        /// <summary>
        /// Null until Set_Appserver runs, and replaced on every reconnect; it is cast to
        /// IClientChannel so it can be aborted or closed.
        /// </summary>
        private KNmRDessBD.ServiceReference.IAppServerWcf com;

        /// <summary>
        /// The last input passed to ProgramLogin, replayed unchanged by InicializaServer when a
        /// reconnect needs a fresh login.
        /// </summary>
        object g_data_in;
        /// <summary>
        /// Receives the output of a replayed login; nothing shown here reads it afterwards.
        /// </summary>
        object g_data_out;
        /// <summary>
        /// Error text from a replayed login; it becomes the COMException message when that login
        /// returns 1.
        /// </summary>
        string g_Txterror;
        /// <summary>
        /// Endpoint from the last Set_Appserver call, reused by InicializaServer to rebuild the
        /// channel.
        /// </summary>
        string g_servidor;
        string g_puerto;

        #region Appserver

        /// <summary>
        /// A communication failure triggers one reconnect and retry. An exception thrown during
        /// that retry is raised inside a catch clause, so it escapes to the COM caller without
        /// being wrapped by the catches below.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object retorno = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null service result is returned as DBNull.Value so the COM caller receives a
                // DBNull variant instead of null.
                if (retorno == null)
                    return DBNull.Value;
                return retorno;
            }
            catch (FaultException error)
            {
                // FaultException carries the server-side error, so only its message is passed on,
                // without the type name prefix used elsewhere.
                throw new COMException(error.Message);
            }
            catch (CommunicationException)
            {
                // Rebuilds the channel and logs in again before the retry; if that login fails,
                // the COMException from InicializaServer ends the call.
                InicializaServer();
                object retorno = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (retorno == null)
                    return DBNull.Value;
                return retorno;
            }
            catch (TimeoutException error)
            {
                // The server may already have applied the delta, so a timeout is not retried.
                throw new COMException(error.GetType().FullName + MensajeInactividad);
            }

            catch (Exception error)
            {
                throw new COMException(error.GetType().FullName + error.Message);
            }
        }

        /// <summary>
        /// Params and CommandText are normalised before the call. Both communication failures and
        /// timeouts lead to one reconnect and retry, unlike the other AS_ methods.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText,
            ref object Params, ref object OwnerData)
        {
            //Ajusta parametros para manejo de COM
            if (CommandText == null)
                CommandText = "";

            // DBNull becomes an empty string, so the next step wraps it as {""}. For example,
            // Params = 5 is sent as {5}, an object[] {a, b} is sent as is, and null is sent as
            // {null}.
            if (Params is DBNull)
                Params = "";

            object[] array_values;

            if (!(Params is object[]) || (Params is DBNull))
            {
                array_values = new object[1];
                array_values[0] = Params;
            }
            else
                array_values = (object[])Params;

            try
            {
                // The service may rewrite array_values through ref, but those changes are never
                // copied back to Params.
                object val = com.AS_GetRecords(ProviderName,
                    Count, out RecsOut,
                    Options,
                    CommandText,
                    ref array_values,
                    ref OwnerData);
                // On success the caller's Params is replaced with an empty string rather than with
                // the service's returned parameters.
                Params = "";
                return val;
            }
            catch (FaultException error)
            {
                throw new COMException(error.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object val = com.AS_GetRecords(ProviderName,
                    Count, out RecsOut,
                    Options,
                    CommandText,
                    ref array_values,
                    ref OwnerData);
                Params = "";
                return val;
            }
            catch (TimeoutException )
            {
                // Timeouts are handled like communication failures here: reconnect, log in again,
                // and retry once.
                InicializaServer();
                object val = com.AS_GetRecords(ProviderName,
                    Count, out RecsOut,
                    Options,
                    CommandText,
                    ref array_values,
                    ref OwnerData);
                Params = "";
                return val;
            }
            catch (Exception error)
            {
                throw new COMException(error.GetType().FullName + error.Message);
            }
        }

        /// <summary>
        /// The cast sits outside the try, so a Data value that is neither DBNull nor object[]
        /// raises InvalidCastException straight to COM, without the COMException wrapping. A null
        /// Data passes the cast and is sent as null.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            //Ajusta parametros para manejo de COM
            object[] array_values;
            if (!(Data is DBNull))
                array_values = (object[])Data;
            else
            {
                array_values = new object[1];
                array_values[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, array_values);
            }
            catch (FaultException error)
            {
                throw new COMException(error.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, array_values);
            }
            catch (TimeoutException error)
            {
                // Unlike AS_GetRecords, a timeout here is not retried; the caller gets the
                // inactivity text held in MensajeInactividad instead of the exception text.
                throw new COMException(error.GetType().FullName + MensajeInactividad);
            }
            catch (Exception error)
            {
                throw new COMException(error.GetType().FullName + error.Message);
            }
        }


        /// <summary>
        /// Same pattern as the other AS_ calls: one reconnect and retry on communication failure,
        /// and the inactivity text on timeout.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException error)
            {
                throw new COMException(error.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }

            catch (TimeoutException error)
            {
                throw new COMException(error.GetType().FullName + MensajeInactividad);
            }
            catch (Exception error)
            {
                throw new COMException(error.GetType().FullName + error.Message);
            }
        }

        /// <summary>
        /// OwnerData is passed by ref through to the service, so the caller sees whatever the
        /// service writes back into it.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException error)
            {
                throw new COMException(error.Message);
            }

            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException error)
            {
                throw new COMException(error.GetType().FullName + MensajeInactividad);
            }
            catch (Exception error)
            {
                throw new COMException(error.GetType().FullName + error.Message);
            }
        }

        /// <summary>
        /// Row is forwarded as-is with no DBNull normalisation, unlike AS_GetRecords and
        /// AS_DataRequest.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException error)
            {
                throw new COMException(error.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException error)
            {
                throw new COMException(error.GetType().FullName + MensajeInactividad);
            }
            catch (Exception error)
            {
                throw new COMException(error.GetType().FullName + error.Message);
            }
        }

        /// <summary>
        /// Unlike the other AS_ calls, a communication failure is not retried; its message is
        /// rethrown as COMException and the channel is left as it is.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException error)
            {
                throw new COMException(error.Message);
            }
            catch (CommunicationException error)
            {
                throw new COMException(error.Message);
            }
            catch (TimeoutException error)
            {
                throw new COMException(error.GetType().FullName + MensajeInactividad);
            }
            catch (Exception error)
            {
                throw new COMException(error.GetType().FullName + error.Message);
            }
        }

        #endregion

        #region Funciones Utilitarias desde COM
        /// <summary>
        /// Método para la conexión inicial.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // The input is stored before the call, so InicializaServer can replay this login
                // even if this attempt fails.
                g_data_in = p_data_in;
                // Input other than object[] throws InvalidCastException, which the last catch
                // turns into a COMException carrying only the message.
                object[] array_data_in = (object[])p_data_in;
                object[] array_Data_out;
                int result = com.ProgramLogin(array_data_in, out array_Data_out, out p_txtError);
                p_data_out = array_Data_out;
                return result;
            }
            catch (FaultException error)
            {
                throw new COMException(error.Message);
            }
            catch (CommunicationException error)
            {
                // Communication failures and timeouts return 1, the failed-login code, with the
                // error text instead of throwing, so callers must inspect the result and p_txtError.
                p_data_out = 0;
                p_txtError = error.Message;
                return 1;
            }
            catch (TimeoutException error)
            {
                p_data_out = 0;
                p_txtError = error.Message;
                return 1;
            }
            catch (Exception error)
            {
                throw new COMException(error.Message);
            }
        }
        /// <summary>
        /// Método que llama al método de la capa de negocios y procede a 
        /// ejecutarlo devolviendo los parámetros desde el WCF
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            // DBNull input is sent as the one-element array {""}; any other value must be an
            // object[], otherwise the cast below throws outside the try.
            object[] array_values;

            if (pDataIN is DBNull)
            {
                array_values = new object[1];
                array_values[0] = "";
            }
            else
                array_values = (object[])pDataIN;

            try
            {
                object[] objOUT;

                // The status code comes straight from the service; this method does not interpret
                // it.
                int resultado = com.Generic(array_values, out objOUT);

                pDataOUT = objOUT;

                return resultado;
            }
            catch (FaultException error)
            {
                throw new COMException(error.Message);
            }
            catch (CommunicationException error)
            {
                // No reconnect here. The message is the exception type name followed directly by
                // the inactivity text with no separator, for example
                // "System.ServiceModel.CommunicationException" immediately followed by
                // MensajeInactividad.
                throw new COMException(error.GetType().FullName + MensajeInactividad);
            }
            catch (TimeoutException error)
            {
                throw new COMException(error.GetType().FullName + MensajeInactividad);
            }
            catch (Exception error)
            {
                throw new COMException(error.GetType().FullName + error.Message);
            }
        }

        /// <summary>
        /// User-facing text appended after the exception type name for timeouts, and in several
        /// methods for communication failures.
        /// </summary>
        string MensajeInactividad = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Returns the server's clock value. Errors from here down join the type name and the text
        /// with two spaces.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {

            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException error)
            {
                throw new COMException(error.Message);
            }
            catch (CommunicationException error)
            {
                throw new COMException(error.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException error)
            {
                throw new COMException(error.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception error)
            {
                throw new COMException(error.GetType().FullName + "  " + error.Message);
            }
        }


        /// <summary>
        /// Communication failures are reported rather than retried; the caller has to call
        /// Set_Appserver and log in again.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException error)
            {
                throw new COMException(error.Message);
            }
            catch (CommunicationException error)
            {
                throw new COMException(error.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException error)
            {
                throw new COMException(error.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception error)
            {
                throw new COMException(error.GetType().FullName + "  " + error.Message);
            }
        }

        /// <summary>
        /// The pArrPrograma cast is inside the try, so a wrong type surfaces as
        /// "System.InvalidCastException  " followed by the cast message.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua,
            out object pDataOUT)
        {
            try
            {
                object[] array_values = (object[])pArrPrograma;
                object[] objOUT;
                com.BuscarPathProgramaArreglo(array_values, pStParams, pStTipUsua, pStCodUsua, out objOUT);

                pDataOUT = objOUT;
            }
            catch (FaultException error)
            {
                throw new COMException(error.Message);
            }
            catch (CommunicationException error)
            {
                throw new COMException(error.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException error)
            {
                throw new COMException(error.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception error)
            {
                throw new COMException(error.GetType().FullName + "  " + error.Message);
            }
        }


        /// <summary>
        /// Returns the service's integer result unchanged; errors follow the same mapping as
        /// ActualizarSalidas.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] array_values = (object[])pDataIN;

                return com.GenerarRMT(array_values);
            }
            catch (FaultException error)
            {
                throw new COMException(error.Message);
            }
            catch (CommunicationException error)
            {
                throw new COMException(error.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException error)
            {
                throw new COMException(error.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception error)
            {
                throw new COMException(error.GetType().FullName + "  " + error.Message);
            }
        }
        /// <summary>
        /// Sends the array to the service with no result; errors follow the same mapping as the
        /// other utility calls.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] array_values = (object[])pDataIN;

                com.AsignaEmpresa(array_values);
            }
            catch (FaultException error)
            {
                throw new COMException(error.Message);
            }
            catch (CommunicationException error)
            {
                throw new COMException(error.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException error)
            {
                throw new COMException(error.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception error)
            {
                throw new COMException(error.GetType().FullName + "  " + error.Message);
            }
        }


        /// <summary>
        /// A communication failure leads to one reconnect, login and retry. A failure during the
        /// retry is thrown from inside the catch clause and reaches COM unwrapped.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                // The cast is repeated inside the retry block because array_values is scoped to
                // the try block.
                object[] array_values = (object[])pDataIN;
                object[] objOUT;
                int resultado = com.EjecutarSQL(array_values, out objOUT, out pStError);

                pDataOUT = objOUT;

                return resultado;
            }
            catch (FaultException error)
            {
                throw new COMException(error.Message);
            }
            catch (CommunicationException)
            {
                // SQL execution is retried once after reconnecting and logging in again.
                InicializaServer();
                object[] array_values = (object[])pDataIN;
                object[] objOUT;
                int resultado = com.EjecutarSQL(array_values, out objOUT, out pStError);

                pDataOUT = objOUT;

                return resultado;
            }
            catch (TimeoutException error)
            {
                // The server may already have run the statement, so a timeout is not retried.
                throw new COMException(error.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception error)
            {
                throw new COMException(error.GetType().FullName + "  " + error.Message);
            }
        }
        #endregion

        /// <summary>
        /// COM creates the object through this parameterless constructor, which leaves com null
        /// until Set_Appserver is called.
        /// </summary>
        public KNmRDess()
        {

        }
        /// <summary>
        /// Rebuilds the channel for the remembered endpoint and replays the stored login.
        /// ProgramLogin turns communication failures and timeouts into a result of 1, which this
        /// method raises as COMException with the login error text.
        /// </summary>
        private void InicializaServer()
        {

            // Runs before the login because the login must go through the new channel.
            Set_Appserver(g_servidor, g_puerto);
            int p_error = ProgramLogin(g_data_in, out g_data_out, out g_Txterror);

            if (p_error == 1)
                throw new COMException(g_Txterror);
        }

        /// <summary>
        /// Records the endpoint first so that a later InicializaServer can rebuild the same
        /// connection.
        /// </summary>
        public void Set_Appserver(string servidor, string puerto)
        {
            g_servidor = servidor;
            g_puerto = puerto;

            // The new wrapper is built before the old channel is touched.
            var wrapper = new ServiceWrapper<IAppServerWcf>(servidor, puerto);

            // The previous channel, if any, is aborted before it is replaced.
            if (com != null)
                ((IClientChannel)com).Abort();
            // Calls made after this point use the new channel; calls made through the aborted one
            // are not retried by this method.
            com= wrapper.Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        #region IDisposable Members

        /// <summary>
        /// A faulted WCF channel cannot be closed gracefully (Close would throw), so it is aborted
        /// instead; any other channel is closed normally. Nothing is done if Set_Appserver was
        /// never called.
        /// </summary>
        public void Dispose()
        {
            if (this.com != null)
            {
                if (((IClientChannel)this.com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)this.com).Abort();
                    return;
                }
                ((IClientChannel)this.com).Close();


            }
        }

        #endregion

    }

}
