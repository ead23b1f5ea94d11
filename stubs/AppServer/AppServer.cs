// Stand-in for the application server behind IReportService, which is a whole host program and is
// not on this machine. It answers every operation of the contract from one SQLite in-memory database
// so that KNmRrepa's jobs can run. Start: mono AppServer.exe PORT USER:PASSWORD [USER:PASSWORD ...]
using KNmRrepaBD.ServiceReference;
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using System.Xml;

namespace AppServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class ReportService : IReportService
    {
        static readonly Dictionary<string, string> Accounts = new Dictionary<string, string>();
        static readonly SqliteConnection Db = new SqliteConnection("Data Source=:memory:");

        string user;
        string company = "";

        static void Main(string[] args)
        {
            foreach (string account in args.Skip(1))
            {
                string[] pair = account.Split(new[] { ':' }, 2);
                Accounts[pair[0]] = pair[1];
            }
            Db.Open();
            Query("CREATE TABLE SALIDAS (CODIGO TEXT, FECHA TEXT)");

            string address = "net.tcp://localhost:" + args[0] + "/IReportService";
            var host = new ServiceHost(typeof(ReportService));
            ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof(IReportService), new NetTcpBinding(SecurityMode.None), address);
            foreach (OperationDescription operation in endpoint.Contract.Operations)
            {
                operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operation.Behaviors.Add(new ObjectArraySerializerBehavior(operation));
            }
            host.Open();
            foreach (ChannelDispatcher dispatcher in host.ChannelDispatchers)
            {
                dispatcher.ErrorHandlers.Add(new FaultReply());
            }
            Console.WriteLine("AppServer listening on " + address);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Mono ignores [ServiceKnownType(typeof(Object[]))] on synchronous operations; this adds it.
        /// </summary>
        class ObjectArraySerializerBehavior : DataContractSerializerOperationBehavior
        {
            public ObjectArraySerializerBehavior(OperationDescription operation) : base(operation) { }

            public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
            {
                knownTypes.Add(typeof(object[]));
                return base.CreateSerializer(type, name, ns, knownTypes);
            }
        }

        /// <summary>
        /// Mono answers an exception with an internal-error fault that lacks RelatesTo, which the client
        /// never matches to its request; this sends the exception's message as the fault's reason, related
        /// to the request.
        /// </summary>
        class FaultReply : IErrorHandler
        {
            public bool HandleError(Exception error)
            {
                return true;
            }

            public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
            {
                fault = Message.CreateMessage(version, new FaultCode("Sender"), error.Message, null);
                fault.Headers.RelatesTo = OperationContext.Current.IncomingMessageHeaders.MessageId;
            }
        }

        /// <summary>
        /// Runs sql with values bound as @p1, @p2, ... and returns at most max rows (all when max is
        /// negative), each an object[] with SQL NULL as null. An SQLite error becomes a FaultException.
        /// </summary>
        static object[] Query(string sql, object[] values = null, int max = -1)
        {
            lock (Db)
            {
                try
                {
                    using (var command = new SqliteCommand(sql, Db))
                    {
                        for (int i = 0; values != null && i < values.Length; i++)
                        {
                            command.Parameters.AddWithValue("@p" + (i + 1), values[i]);
                        }
                        var rows = new List<object>();
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            while ((max < 0 || rows.Count < max) && reader.Read())
                            {
                                var row = new object[reader.FieldCount];
                                reader.GetValues(row);
                                rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
                            }
                        }
                        return rows.ToArray();
                    }
                }
                catch (SqliteException ex)
                {
                    throw new FaultException(ex.Message);
                }
            }
        }

        static string Table(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        void RequireLogin()
        {
            if (user == null)
            {
                throw new FaultException("No ha iniciado sesión: llame primero a ProgramLogin");
            }
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            RequireLogin();
            var errors = new List<object>();
            foreach (object[] row in (object[])Delta)
            {
                string marks = string.Join(", ", row.Select((v, i) => "@p" + (i + 1)));
                try
                {
                    Query("INSERT INTO " + Table(ProviderName) + " VALUES (" + marks + ")", row);
                }
                catch (FaultException ex)
                {
                    errors.Add(ex.Message);
                }
            }
            ErrorCount = errors.Count;
            return errors.Count == 0 ? null : errors.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            RequireLogin();
            string sql = CommandText == "" ? "SELECT * FROM " + Table(ProviderName) : CommandText;
            object[] rows = Query(sql, Params, Count);
            RecsOut = rows.Length;
            return rows;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            RequireLogin();
            return Data;
        }

        public object AS_GetProviderNames()
        {
            RequireLogin();
            return string.Join(",", Query("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name").Select(r => ((object[])r)[0]));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            RequireLogin();
            return Query("SELECT name FROM pragma_table_info(@p1)", new object[] { ProviderName }).Select(r => ((object[])r)[0]).ToArray();
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            RequireLogin();
            return Query("SELECT * FROM " + Table(ProviderName) + " WHERE rowid = @p1", new[] { Row }).FirstOrDefault();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            RequireLogin();
            Query(CommandText, Params as object[] ?? (Params == null ? null : new[] { Params }));
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string password;
            if (Accounts.TryGetValue((string)pDataIN[0], out password) && password == (string)pDataIN[1])
            {
                user = (string)pDataIN[0];
                pDataOUT = new object[] { user };
                pStError = "";
                return 0;
            }
            pDataOUT = null;
            pStError = "Usuario o contraseña no válidos";
            return 1;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            RequireLogin();
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            RequireLogin();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            RequireLogin();
            Query("INSERT INTO SALIDAS (CODIGO, FECHA) VALUES (@p1, @p2)", new object[] { pStCodProg, DateTime.Now });
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            RequireLogin();
            pDataOUT = pArrPrograma.Select(p => (object)(company + "/" + p + " " + pStParams)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            RequireLogin();
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            RequireLogin();
            company = (string)pDataIN[0];
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            RequireLogin();
            pStError = "";
            pDataOUT = null;
            try
            {
                pDataOUT = Query((string)pDataIN[0], pDataIN.Skip(1).ToArray());
                return 0;
            }
            catch (FaultException ex)
            {
                pStError = ex.Message;
                return 1;
            }
        }

        public int GenericMethod(object[] pDataIn, out object[] pDataOut, out string pStError)
        {
            RequireLogin();
            pDataOut = pDataIn;
            pStError = "";
            return pDataIn.Length;
        }
    }
}
