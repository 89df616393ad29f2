/*
 * Exposes a COM object that forwards each call to a session-based WCF service through a channel
 * proxy and turns WCF failures into COMException for the COM client. Set_Appserver must run first:
 * it saves the two address values and builds the channel. ProgramLogin then saves the login
 * payload. Until Set_Appserver runs, the channel is null and every service call fails. On a
 * CommunicationException several methods call InicializaServer, which rebuilds the channel and
 * logs in again from the saved values, then either repeats the call once or reports the inactivity
 * message. COM values such as DBNull and single values are reshaped into the object[] arrays the
 * contract expects, and Dispose closes or aborts the channel.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KactusDiscovery;

namespace KEdOmetaBD
{
    /// <summary>
    /// COM clients bind to this interface by its fixed Guid, so changing the Guid or the order or
    /// signatures of its members breaks clients already built against it.
    /// </summary>
    [Guid("85F038D8-EC54-4792-B46B-B150AF5765C9")]
    [ComVisible(true)]
    public interface IKEdOmeta
    {
        void Set_Appserver(string valueA, string valueB);
        /// <summary>
        /// Returns the server's result unchanged. InicializaServer treats 1 as a refused login, and
        /// the class's own transport-failure path returns 0 with p_data_out set to the integer 0.
        /// </summary>
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    } // fin de la interface IKedometa

    /// <summary>
    /// AutoDual generates a class interface that exposes every public member, including the AS_
    /// methods and Dispose, to both late- and early-bound COM clients under the ProgId below.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("KEdOmetaBD.KEdOmeta")]
    [Guid("CE51D644-B1F7-4CB7-B104-763C92B33C1B")]
    [ComVisible(true)]
    public class KEdOmeta : IKEdOmeta, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Channel proxy built by Set_Appserver and cast to IClientChannel for Abort and Close.
        /// Before the first Set_Appserver it is null, so a service call raises
        /// NullReferenceException inside the try and reaches COM as a COMException carrying that
        /// type name.
        /// </summary>
        ServiceReference.IKEdOmetaWCF com;

        /// <summary>
        /// Appended directly after an exception type name, with no separator in the AS_ methods and
        /// two spaces in the others. For example, a timeout in AS_DataRequest yields
        /// System.TimeoutException followed at once by this text.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// COM activation through the ProgId needs this public parameterless constructor. No
        /// channel exists until Set_Appserver is called.
        /// </summary>
        public KEdOmeta()
        {

        }

        /// <summary>
        /// Rebuilds the channel and logs in again with the stored data. ProgramLogin returns 0 on a
        /// communication or timeout failure, with the integer 0 as its data, so that stops the
        /// retry here as a server result of 1 does.
        /// </summary>
        private void InicializaServer()
        {
            // Reuses the address values saved by the last Set_Appserver, which also aborts the old
            // channel before the new login.
            Set_Appserver(g_valueA, g_valueB);
            // Replays the payload saved by the last ProgramLogin, which stores it back into
            // g_data_in. This login is the only place g_data_out and g_Txterror are filled.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1 || g_data_out is int)
            {
                // Thrown from inside the caller's catch block, so the caller's later catch clauses
                // do not see it and the COM client gets the login's error text directly.
                throw new COMException(g_Txterror);
            }
        }

        /// <summary>
        /// Login payload from the most recent ProgramLogin. It is stored before the service call,
        /// so even a failed login replaces it.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Filled only by InicializaServer's login. The public ProgramLogin hands its data to the
        /// caller without keeping it here.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Address values from the last Set_Appserver, kept so InicializaServer can rebuild the
        /// channel.
        /// </summary>
        private string g_valueA;
        private string g_valueB;


        public void Set_Appserver(string valueA, string valueB)
        {
            // Stored before the channel is built, so if construction throws, a later
            // InicializaServer retries with these new values.
            g_valueA = valueA;
            g_valueB = valueB;
            // Each call aborts the previous channel and replaces it. The service contract requires
            // a session, so server-side state from an earlier login does not carry over to the new
            // channel.
            if (com != null)
                ((IClientChannel)com).Abort();
            // The returned Channel must implement IClientChannel, because Dispose and the next
            // Set_Appserver cast it to that type.
            com = new ServiceWrapper<ServiceReference.IKEdOmetaWCF>(valueA,valueB).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// A faulted channel cannot be closed gracefully, so it is aborted; Close on a faulted
        /// channel would throw. So is a channel whose Close fails on a lost connection.
        /// </summary>
        public void Dispose()
        {
            // Without a channel this does nothing. com is left set afterwards, so a later service
            // call fails on the closed channel unless Set_Appserver builds a new one.
            if (com != null)
            {
                var channel = (IClientChannel)com;
                if (channel.State == CommunicationState.Faulted)
                {
                    channel.Abort();
                    return;
                }
                try
                {
                    channel.Close();
                }
                catch (CommunicationException)
                {
                    channel.Abort();
                }
                catch (TimeoutException)
                {
                    channel.Abort();
                }
            }
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            // The catch clauses must keep this order. FaultException derives from
            // CommunicationException, so moving it later would send server faults down the
            // reconnect path instead of passing their message through.
            try
            {
                var r = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is returned as DBNull.Value, which COM interop marshals as a null
                // variant rather than an empty one.
                if (r == null)
                    return DBNull.Value;
                return r;
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ex)
            {
                // InicializaServer reuses the address values and login payload saved by the last
                // Set_Appserver and ProgramLogin calls, so both must have run on this instance
                // before the session comes back; if it fails, that exception leaves this catch
                // block unwrapped. The delta is not sent again, because the server may have
                // applied it before the reply was lost; the client applies its changes anew.
                InicializaServer();
                // Reached only when the relogin succeeded. The caller still gets an exception: the
                // full name of the caught type followed directly by the inactivity text.
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException te)
            {
                InicializaServer();
                throw new COMException(te.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                // Any other exception, such as a null channel, becomes a COMException whose text
                // is the type's full name followed directly by its message.
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // A null command text is sent as an empty string.
            if (CommandText == null)
                CommandText = "";

            // DBNull from COM becomes "", which the next step wraps into a one-element array.
            if (Params is DBNull)
                Params = "";

            object[] arrParams;

            // Any non-array value, including the "" that stands for DBNull, is wrapped as a
            // one-element array because the service contract takes object[].
            if (Params is object[])
                arrParams = (object[])Params;
            else
            {
                // For example, Params 7 is sent as {7}, DBNull as {""}, and an object[] {1, 2} as
                // it is.
                arrParams = new object[1];
                arrParams[0] = Params;
            }
            try
            {
                var r = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
                // The server's ref update of arrParams is not copied back, so after a successful
                // call the COM caller always receives "" in Params.
                Params = "";
                return r;
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException)
            {
                // Unlike AS_ApplyUpdates, the read is repeated once on the new session with the
                // same arguments. The repeat sits outside the try, so if it fails, its exception
                // reaches the COM caller as is, not as a COMException.
                InicializaServer();
                var r = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
                Params = "";
                return r;
            }
            catch (TimeoutException)
            {
                // Timeouts take the same relogin-and-repeat path.
                InicializaServer();
                var r = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
                Params = "";
                return r;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }

        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] arrdata;
            // Anything but DBNull must already be an object[]. The cast runs before the try, so
            // another type raises an InvalidCastException that is not turned into a COMException.
            if (!(Data is DBNull))
            {
                arrdata = (object[])Data;
            }
            else
            {
                // DBNull is sent as {""}.
                arrdata = new object[1];
                arrdata[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, arrdata);
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException)
            {
                // A lost connection gets one relogin and one repeat.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, arrdata);
            }
            catch (TimeoutException te)
            {
                // A timeout here is only reported with the inactivity message; no reconnect is
                // attempted.
                throw new COMException(te.GetType().FullName + Message);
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
                return com.AS_GetProviderNames();
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException)
            {
                // Same single repeat after relogin as AS_DataRequest; this operation has no
                // arguments to replay.
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + Message);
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
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException)
            {
                // Relogin and repeat once, as in AS_DataRequest; timeouts below are only reported.
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + Message);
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
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException)
            {
                // Same relogin-and-repeat rule, with RequestType and Row passed again unchanged.
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + Message);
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
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ex)
            {
                // This method never reconnects. A lost connection is reported with the exception's
                // own message rather than the inactivity text.
                throw new COMException(ex.Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                object[] arr2;
                // The cast is inside the try, so a non-array payload becomes a COMException
                // through the last clause, after g_data_in has already been replaced.
                int r = com.ProgramLogin((object[])p_data_in, out arr2, out p_txtError);
                p_data_out = arr2;
                return r;
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ex)
            {
                // This boxed int is what marks a transport failure, since a reply from the server
                // arrives in p_data_out as an object[] or null, never an int.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (TimeoutException te)
            {
                p_data_out = 0;
                p_txtError = te.Message;
                return 0;
            }
            catch (Exception ex)
            {
                // Unlike the other methods, the type name is left out of this message.
                throw new COMException(ex.Message);
            }
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] arr;
            // DBNull is sent as {""}. Any other value must be an object[], and because the cast is
            // outside the try, a wrong type raises an InvalidCastException that is not wrapped.
            if (pDataIN is DBNull)
            {
                arr = new object[1];
                arr[0] = "";
            }
            else
                arr = (object[])pDataIN;

            try
            {
                object[] arr2;
                var r = com.Generic(arr, out arr2);
                pDataOUT = arr2;
                return r;
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ex)
            {
                // No relogin here: both transport failures are reported with the inactivity
                // message.
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }


        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ex)
            {
                // The methods from here on join the type name and text with two spaces. For
                // example, System.TimeoutException, then two spaces, then the inactivity message.
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] arr;
                // pArrPrograma must be an object[]. The cast is inside the try, so any other type
                // comes back as a COMException naming InvalidCastException.
                com.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out arr);
                pDataOUT = arr;
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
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
                // Returns the server's integer unchanged. The payload cast follows the same rule
                // as BuscarPathProgramaArreglo.
                return com.GenerarRMT((object[])pDataIN);
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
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
                // The payload must be an object[]. There is no return value, so success is only
                // the absence of an exception.
                com.AsignaEmpresa((object[])pDataIN);
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            object[] arr;
            try
            {
                arr = (object[])pDataIN;
                // arr is read as the input before the call and then replaced by the output array.
                // The first argument is evaluated before the call, so the server still receives
                // the caller's payload.
                var r = com.EjecutarSQL(arr, out arr, out pStError);
                pDataOUT = arr;
                return r;
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException)
            {
                // After relogin the statement is sent a second time. The repeat lies outside the
                // try, so a second failure leaves this method without being wrapped in
                // COMException.
                InicializaServer();
                // C# definite-assignment rules treat arr as unassigned inside a catch block, so
                // the payload is cast again here and a separate arr2 receives the result.
                arr = (object[])pDataIN;
                object[] arr2;
                var r = com.EjecutarSQL(arr, out arr2, out pStError);
                pDataOUT = arr2;
                return r;
            }
            catch (TimeoutException)
            {
                // Timeouts take the same relogin-and-repeat path as lost connections.
                InicializaServer();
                arr = (object[])pDataIN;
                object[] arr2;
                var r = com.EjecutarSQL(arr, out arr2, out pStError);
                pDataOUT = arr2;
                return r;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
    } // fin de la clase KEdOmeta
}
