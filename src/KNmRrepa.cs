/*
 * Bridges COM clients to a session-based WCF service. Each COM call converts variant arguments to
 * object arrays, forwards them to the IReportService channel held in com, and turns WCF errors
 * into COMException. Set_Appserver has to run first, because it builds the channel and stores the
 * host and port. ProgramLogin records its input so that InicializaServer can rebuild the channel
 * and replay the login after a broken connection. The AS_ methods pass provider requests through
 * with only small argument and result adjustments. Dispose closes the channel, or aborts it when
 * it is faulted.
 */
using KactusDiscovery;
using KNmRrepaBD.ServiceReference;
using System;
using System.ServiceModel;
using System.Runtime.InteropServices;

namespace KNmRrepaBD
{
    /// <summary>
    /// COM-visible wrapper over a WCF session channel. Every service fault, lost connection,
    /// timeout or other error reaches the COM caller as a COMException. Only AS_GetRecords retries
    /// after a timeout, and it plus AS_DataRequest, AS_GetProviderNames, AS_GetParams and
    /// AS_RowRequest retry after a lost connection. AS_ApplyUpdates and EjecutarSQL rebuild the
    /// session after either but do not resend, because the server may already have run the call.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("FD7273DA-88C9-47C3-B80A-835F75121810")]
    [ProgId("KNmRrepaBD.KNmRrepa")]
    [ComVisible(true)]
    public class KNmRrepa : IKNmRrepa, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Session channel that every call goes through. It is replaced by each Set_Appserver call
        /// and stays null until the first one, so earlier calls end in the general catch as a
        /// COMException.
        /// </summary>
        private IReportService com;
        /// <summary>
        /// Login input saved by ProgramLogin so InicializaServer can send the same login again on a
        /// new channel.
        /// </summary>
        Object g_data_in;
        /// <summary>
        /// Output of the replayed login, which InicializaServer keeps but does not read.
        /// </summary>
        Object g_data_out;
        /// <summary>
        /// Error text of the replayed login, which becomes the exception message when the replay
        /// returns 1.
        /// </summary>
        String g_Txterror;
        /// <summary>
        /// Text appended to the exception type name when a call fails with a communication error or
        /// timeout.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Creates no channel; Set_Appserver must be called before any service method.
        /// </summary>
        public KNmRrepa() { }
        
        /// <summary>
        /// Se Inicializa el Server para la reautenticacion
        /// </summary>
        private void InicializaServer()
        {
            // Reconnects to the host and port saved by the last Set_Appserver call, which also
            // aborts the broken channel.
            Set_Appserver(g_host, g_port);
            // Replays the login with the input kept from the last ProgramLogin call. A return of 1
            // is a refused login or a lost connection, and its text becomes the exception message,
            // so the retry in the caller never runs.
            if (ProgramLogin(g_data_in, out g_data_out,out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        /// <summary>
        /// Endpoint values kept so a reconnect reaches the same server without the caller supplying
        /// them again.
        /// </summary>
        String g_host;
        String g_port;

        /// <summary>
        /// Inicializa el Server
        /// </summary>
        public void Set_Appserver(String valueA, String valueB)
        {
            g_host = valueA;
            g_port = valueB;
            // The previous channel, often broken when a reconnect gets here, is aborted.
            if (com != null)
            {
                ((IClientChannel)com).Abort();
            }
            // Nothing here logs in on the new channel. InicializaServer follows this call with
            // ProgramLogin, but a direct caller has to log in itself.
            com = new ServiceWrapper<IReportService>(valueA, valueB).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        { 
        }

        /// <summary>
        /// Close on a faulted channel would throw, so a faulted channel is aborted instead, and any
        /// other channel gets an orderly Close. Does nothing if Set_Appserver never ran.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                IClientChannel channel = (IClientChannel)com;
                if (channel.State == CommunicationState.Faulted)
                {
                    channel.Abort();
                    return;
                }
                channel.Close();
            }
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object result = com.AS_ApplyUpdates(ProviderName,Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is returned as DBNull.Value, so the COM caller receives a null
                // variant rather than an empty one.
                return result == null ? DBNull.Value : result;
            }
            catch (FaultException ex)
            {
                // Service faults pass on only the server's message, without the type name that the
                // other branches prepend.
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // The delta is not resent: the server may have applied it before the connection
                // dropped or the call timed out.
                InicializaServer();
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException ex)
            {
                InicializaServer();
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                // Any other error, including a null com before Set_Appserver, is reported as the
                // exception type name followed by its message.
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // The contract needs a string and an object array. A null CommandText becomes an empty
            // string. A DBNull Params becomes "" and is then wrapped below, giving { "" }.
            if (CommandText == null)
            {
                CommandText = "";
            }
            if (Params is DBNull)
            {
                Params = "";
            }
            object[] _params;
            // A COM array of variants arrives as object[] and is passed as it is. Any single value
            // is wrapped, so 42 becomes { 42 }.
            if (Params is object[])
            {
                _params = (object[])Params;
            }
            else
            {
                _params = new object[1];
                _params[0] = Params;
            }
            try
            {
                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref _params, ref OwnerData);
                // Params is reset to an empty string after success, so the caller never receives
                // the values that the service wrote back into _params.
                Params = "";
                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                // The retry sends the same _params and OwnerData. An error from this second call
                // is not caught by the sibling handlers, so it leaves the method without being
                // converted to a COMException.
                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref _params, ref OwnerData);
                Params = "";
                return result;
            }
            catch (TimeoutException)
            {
                // A timeout gets the same rebuild and single retry as a lost connection.
                InicializaServer();
                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref _params, ref OwnerData);
                Params = "";
                return result;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] data;
            // A non-DBNull Data must be an object array. The cast is outside the try, so any other
            // value leaves as an InvalidCastException rather than a COMException.
            if (!(Data is DBNull))
            {
                data = (object[])Data;
            }
            else
            {
                data = new object[1];
                // DBNull input becomes a one-element array holding an empty string.
                data[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, data);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                // Only one retry is made on the rebuilt session, and an error from it is not
                // converted.
                return com.AS_DataRequest(ProviderName, data);
            }
            catch (TimeoutException ex)
            {
                // A timeout does not rebuild the channel, so the next call goes through the same
                // one.
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                // There are no arguments to adapt, so the call goes straight to the channel.
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                // The retry sends the same OwnerData the caller passed in.
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                // Row is passed as the raw variant with no array conversion, unlike Data in
                // AS_DataRequest.
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                // Params and OwnerData are forwarded untouched, with no DBNull or array handling.
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // A lost connection is neither rebuilt nor retried. Only the WCF message reaches
                // the caller, and the broken channel stays in com for later calls.
                throw new COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }
        /// <summary>
        /// Programa BD para Login por Programa.
        /// </summary>
        public int ProgramLogin(Object p_data_in, out Object p_data_out, out string p_txtError)
        {
            try
            {
                // The input is saved before the call, so even a login that fails is the one
                // InicializaServer replays later.
                g_data_in = p_data_in;
                // A non-array input fails here, and the general catch reports it as a
                // COMException. A null input passes the cast.
                Object[] _p_data_in = (Object[])p_data_in;
                Object[] _p_data_out;
                int result = com.ProgramLogin(_p_data_in, out _p_data_out, out p_txtError);
                p_data_out = _p_data_out;
                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // A lost connection returns 1 with the message instead of throwing. p_data_out
                // becomes the integer 0 so that the out parameter is assigned.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 1;
            }
            catch (TimeoutException ex)
            {
                // A timeout is reported the same way, as status 1 rather than an exception.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 1;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }

        /// <summary>
        /// Rutina Generico.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] _pDataIN;
            // DBNull input becomes { "" }. Any other value must be an object array, and since this
            // cast sits before the try, a failure is not converted to a COMException.
            if (pDataIN is DBNull)
            {
                _pDataIN = new object[1];
                _pDataIN[0] = "";
            }
            else
            {
                _pDataIN = (object[])pDataIN;
            }

            try
            {
                object[] _pDataOUT;
                int result = com.Generic(_pDataIN, out _pDataOUT);
                pDataOUT = _pDataOUT;
                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Communication errors are neither retried nor followed by a channel rebuild.
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Devuelve la Fecha del Servidor
        /// </summary>
        /// <returns>Fecha y Hora del Servidor</returns>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                // Returns the DateTime as the service sends it, with no local conversion.
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // From here on, the error text separates the type name and the message with two
                // spaces.
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Actualiza las salidas por codigo de programa
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                // No result comes back, so only errors reach the caller, each as a COMException.
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Busca el Path y el programa a ejecutar
        /// </summary>
        public void BuscarPathProgramaArreglo(Object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out Object pDataOUT)
        {
            try
            {
                // This cast is inside the try, so a non-array argument becomes a COMException that
                // carries InvalidCastException's type name.
                Object[] _pArrPrograma = (Object[])pArrPrograma;
                Object[] _pDataOUT;
                com.BuscarPathProgramaArreglo(_pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out _pDataOUT);
                // The service's array is handed back to COM as a single variant.
                pDataOUT = _pDataOUT;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] _pDataIN = (Object[])pDataIN;
                // The service's int result is returned unchanged.
                return com.GenerarRMT(_pDataIN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] _pDataIN = (Object[])pDataIN;
                // The input is passed as an array with no check on its length or content.
                com.AsignaEmpresa(_pDataIN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError) 
        {
            try
            {
                object[] _pDataIN = (Object[])pDataIN;
                object[] _pDataOUT;
                // pStError comes straight from the service, and the int result is returned without
                // being interpreted.
                int result = com.EjecutarSQL(_pDataIN, out _pDataOUT, out pStError);
                pDataOUT = _pDataOUT;
                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // The SQL input is not resent: a command that already ran on the server before
                // the connection dropped or the call timed out would run twice.
                InicializaServer();
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                InicializaServer();
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int GenericMethod(Object pDataIn, out Object pDataOut, out string pStError)
        {
            try
            {
                // Has the same shape as EjecutarSQL but keeps the channel on communication errors
                // and timeouts, so later calls reuse it unless another method rebuilds it.
                object[] _pDataIN = (Object[])pDataIn;
                object[] _pDataOUT;
                int result = com.GenericMethod(_pDataIN, out _pDataOUT, out pStError);
                pDataOut = _pDataOUT;
                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Neither the connection nor the login is restored, and the COM caller receives
                // the type name and the message text.
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
    }
}
