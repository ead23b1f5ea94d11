/*
 * Every test shares the one server process that the class fixture creates, so the SQLite database
 * persists between tests. Each test therefore creates its own table (SQL_T, PROV_T, UPD_T, REQ_T)
 * so the tests do not clash. Connect sets the address and logs in before any other call, because
 * the server refuses calls from a session that has not logged in. Sql runs a statement through
 * EjecutarSQL and asserts that it succeeded. Provider members are reached by casting KNmRrepa to
 * IAppServer. The reconnection test runs a second server of its own, so its restarts, which empty
 * the database, leave the shared one untouched.
 */
using Midas;
using System;
using System.Runtime.InteropServices;
using Xunit;

namespace KNmRrepaBD.Tests
{
    /// <summary>
    /// Calls KNmRrepa as a COM client does, through IKNmRrepa and IAppServer, against the stand-in
    /// server.
    /// </summary>
    public class KNmRrepaTests : IClassFixture<AppServerProcess>
    {
        /// <summary>
        /// Created once by xUnit for the whole class and disposed after its last test, which kills
        /// the server.
        /// </summary>
        readonly AppServerProcess server;

        public KNmRrepaTests(AppServerProcess server)
        {
            this.server = server;
        }

        /// <summary>
        /// Logs in as ana:secreto, the only account AppServerProcess starts the server with, and
        /// asserts the 0 that means success.
        /// </summary>
        static KNmRrepa Connect(AppServerProcess server)
        {
            var repa = new KNmRrepa();
            repa.Set_Appserver("localhost", server.Port);
            Assert.Equal(0, repa.ProgramLogin(new object[] { "ana", "secreto" }, out _, out _));
            return repa;
        }

        static object[] Sql(IKNmRrepa repa, params object[] sqlAndValues)
        {
            Assert.Equal(0, repa.EjecutarSQL(sqlAndValues, out object rows, out string error));
            Assert.Equal("", error);
            return (object[])rows;
        }

        [Fact]
        public void LoginReturnsTheUserOrTheServersReason()
        {
            // Connect is not used here, because the test needs the failed login to come first on a
            // fresh session.
            IKNmRrepa repa = new KNmRrepa();
            repa.Set_Appserver("localhost", server.Port);

            // A wrong password gives 1 and the server's own reason in error rather than an
            // exception.
            Assert.Equal(1, repa.ProgramLogin(new object[] { "ana", "mala" }, out _, out string error));
            Assert.Contains("no válidos", error);

            Assert.Equal(0, repa.ProgramLogin(new object[] { "ana", "secreto" }, out object user, out _));
            // On success, user is an array whose first element is the account name.
            Assert.Equal(new object[] { "ana" }, user);
        }

        [Fact]
        public void EjecutarSqlRunsWithParametersAndReportsSqliteErrors()
        {
            IKNmRrepa repa = Connect(server);
            Sql(repa, "CREATE TABLE SQL_T (A INTEGER, B TEXT)");
            // The four values fill @p1 to @p4 across the two rows, giving (1, "uno") and (2,
            // "dos").
            Sql(repa, "INSERT INTO SQL_T VALUES (@p1, @p2), (@p3, @p4)", 1, "uno", 2, "dos");

            object[] rows = Sql(repa, "SELECT B FROM SQL_T WHERE A = @p1", 2);
            // Only the selected column comes back, so the single row is { "dos" }.
            Assert.Equal(new object[] { "dos" }, Assert.Single(rows));

            // A malformed statement is reported as return 1 with SQLite's message, not thrown.
            Assert.Equal(1, repa.EjecutarSQL(new object[] { "SELEC nada" }, out _, out string error));
            Assert.Contains("syntax error", error);
        }

        [Fact]
        public void ProviderIsReadWithItsNamesParamsAndRecords()
        {
            KNmRrepa repa = Connect(server);
            Sql(repa, "CREATE TABLE PROV_T (A INTEGER, B TEXT)");
            Sql(repa, "INSERT INTO PROV_T VALUES (1, 'x'), (2, 'y'), (3, 'z')");
            IAppServer provider = repa;
            object owner = null;

            Assert.Contains("PROV_T", ((string)provider.AS_GetProviderNames()).Split(','));
            // Column names come back in the table's column order.
            Assert.Equal(new object[] { "A", "B" }, provider.AS_GetParams("PROV_T", ref owner));

            // A null CommandText goes as "", which the server reads as the whole provider.
            object parameters = DBNull.Value;
            var all = (object[])provider.AS_GetRecords("PROV_T", -1, out int count, 0, null, ref parameters, ref owner);
            Assert.Equal(3, count);
            // SQLite gives integers back as long, hence 3L and not 3.
            Assert.Equal(new object[] { 3L, "z" }, all[2]);
            // The DBNull.Value sent out as parameters comes back through the ref argument as "".
            Assert.Equal("", parameters);

            provider.AS_GetRecords("PROV_T", 2, out count, 0, "", ref parameters, ref owner);
            // Count 2 stops after two of the three rows, and "" as command text reads the whole
            // table just as null does.
            Assert.Equal(2, count);

            // A single non-array value binds as @p1, so only the row with A = 2 matches.
            parameters = 2;
            var single = (object[])provider.AS_GetRecords("PROV_T", -1, out _, 0, "SELECT B FROM PROV_T WHERE A = @p1", ref parameters, ref owner);
            Assert.Equal(new object[] { "y" }, Assert.Single(single));

            parameters = DBNull.Value;
            var empty = (object[])provider.AS_GetRecords("PROV_T", -1, out _, 0, "SELECT @p1", ref parameters, ref owner);
            // A DBNull parameter reaches the server as "", so SELECT @p1 yields one row holding
            // "".
            Assert.Equal(new object[] { "" }, Assert.Single(empty));
        }

        [Fact]
        public void ApplyUpdatesInsertsTheDeltaAndCountsRefusedRows()
        {
            KNmRrepa repa = Connect(server);
            Sql(repa, "CREATE TABLE UPD_T (A INTEGER PRIMARY KEY, B TEXT)");
            IAppServer provider = repa;
            object owner = null;

            object result = provider.AS_ApplyUpdates("UPD_T", new object[] { new object[] { 1, "a" }, new object[] { 2, "b" } }, 0, out int errors, ref owner);
            // Each inner array is inserted as one row in column order; with no failures the result
            // is DBNull.Value and not null.
            Assert.Equal(DBNull.Value, result);
            Assert.Equal(0, errors);
            Assert.Equal(2, Sql(repa, "SELECT * FROM UPD_T").Length);

            result = provider.AS_ApplyUpdates("UPD_T", new object[] { new object[] { 1, "again" }, new object[] { 3, "c" } }, 0, out errors, ref owner);
            Assert.Equal(1, errors);
            Assert.Contains("UNIQUE", (string)Assert.Single((object[])result));
            // Key 1 already exists, so that row fails and its message is returned, while row 3 is
            // still inserted, giving 3 rows in total.
            Assert.Equal(3, Sql(repa, "SELECT * FROM UPD_T").Length);
        }

        [Fact]
        public void ProviderRequestsReachTheServer()
        {
            KNmRrepa repa = Connect(server);
            Sql(repa, "CREATE TABLE REQ_T (A INTEGER, B TEXT)");
            Sql(repa, "INSERT INTO REQ_T VALUES (10, 'diez'), (20, 'veinte')");
            IAppServer provider = repa;
            object owner = null;

            // Row 2 is a rowid and so names the second inserted row, (20, "veinte").
            Assert.Equal(new object[] { 20L, "veinte" }, provider.AS_RowRequest("REQ_T", 2, 0, ref owner));

            object parameters = new object[] { 30, "treinta" };
            provider.AS_Execute("REQ_T", "INSERT INTO REQ_T VALUES (@p1, @p2)", ref parameters, ref owner);
            Assert.Equal(new object[] { "treinta" }, Assert.Single(Sql(repa, "SELECT B FROM REQ_T WHERE A = 30")));

            Assert.Equal(new object[] { "a", 1 }, provider.AS_DataRequest("REQ_T", new object[] { "a", 1 }));
            // DBNull.Value as Data comes back as a one-element array holding "".
            Assert.Equal(new object[] { "" }, provider.AS_DataRequest("REQ_T", DBNull.Value));
        }

        [Fact]
        public void GenericCallsSendTheirArrays()
        {
            IKNmRrepa repa = Connect(server);

            // DBNull.Value goes out as { "" }, so the return, which is the element count, is 1.
            Assert.Equal(1, repa.Generic(DBNull.Value, out object output));
            Assert.Equal(new object[] { "" }, output);

            Assert.Equal(2, repa.GenericMethod(new object[] { "x", 5 }, out output, out string error));
            Assert.Equal(new object[] { "x", 5 }, output);
            Assert.Equal("", error);
        }

        [Fact]
        public void ProgramCallsUseTheSessionsCompany()
        {
            KNmRrepa repa = Connect(server);

            repa.AsignaEmpresa(new object[] { "EMP1" });
            repa.BuscarPathProgramaArreglo(new object[] { "NOMINA", "CONTA" }, "-x", "A", "ana", out object paths);
            // The company set for this session prefixes each program path, followed by a space and
            // the parameter string.
            Assert.Equal(new object[] { "EMP1/NOMINA -x", "EMP1/CONTA -x" }, paths);

            // The return is the number of elements sent.
            Assert.Equal(3, repa.GenerarRMT(new object[] { 1, 2, 3 }));

            repa.ActualizarSalidas("PROG7");
            // SALIDAS is shared by all tests on the fixture server, so the test counts only rows
            // with its own code, PROG7.
            Assert.Single(Sql(repa, "SELECT FECHA FROM SALIDAS WHERE CODIGO = @p1", "PROG7"));
        }

        [Fact]
        public void ServerDateIsNow()
        {
            IKNmRrepa repa = Connect(server);
            // A minute's margin either side allows for the two clocks being read at different
            // moments.
            Assert.InRange(repa.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ServiceFaultReachesTheCallerAsComException()
        {
            IKNmRrepa repa = new KNmRrepa();
            repa.Set_Appserver("localhost", server.Port);
            // No login here, so the server refuses the call, and its fault reaches the caller as a
            // COMException.
            var ex = Assert.Throws<COMException>(() => repa.GenerarRMT(new object[] { 1 }));
            // The fault's message, which names ProgramLogin, becomes the exception's message.
            Assert.Contains("ProgramLogin", ex.Message);
        }

        [Fact]
        public void LostConnectionLogsInAgainForRetryingCallsOnly()
        {
            // This test uses a server of its own, so its restarts do not empty the tables of the
            // shared fixture.
            using var own = new AppServerProcess();
            KNmRrepa repa = Connect(own);
            // Confirms that the session works before the first restart.
            Sql(repa, "SELECT 1");

            // EjecutarSQL and AS_ApplyUpdates log in again but do not resend, as the server may
            // already have run them.
            own.Restart();
            var ex = Assert.Throws<COMException>(() => repa.EjecutarSQL(new object[] { "INSERT INTO SALIDAS VALUES ('A', 'B')" }, out _, out _));
            Assert.Contains("ingrese nuevamente", ex.Message);
            // This call succeeds without a new Connect, so the session is usable again; the table
            // is empty because the insert was not resent.
            Assert.Empty(Sql(repa, "SELECT * FROM SALIDAS"));

            own.Restart();
            // The value 7 is used only by the AS_GetRecords call after the third restart.
            object parameters = 7, owner = null;
            Assert.Throws<COMException>(() => ((IAppServer)repa).AS_ApplyUpdates("SALIDAS", new object[] { new object[] { "A", "B" } }, 0, out _, ref owner));
            Assert.Empty(Sql(repa, "SELECT * FROM SALIDAS"));

            own.Restart();
            var rows = (object[])((IAppServer)repa).AS_GetRecords("SALIDAS", -1, out _, 0, "SELECT @p1", ref parameters, ref owner);
            // This call is resent after the restart and binds 7 as @p1, so it returns one row
            // holding 7L.
            Assert.Equal(new object[] { 7L }, Assert.Single(rows));

            own.Restart();
            ex = Assert.Throws<COMException>(() => repa.BuscarFechaServidor());
            // The date request fails with the same message instead of returning a date.
            Assert.Contains("ingrese nuevamente", ex.Message);

            // With no server, the replayed login fails and so does the call, as a COMException.
            own.Dispose();
            Assert.Throws<COMException>(() => ((IAppServer)repa).AS_GetProviderNames());
            Assert.Equal(1, repa.ProgramLogin(new object[] { "ana", "secreto" }, out _, out string error));
            // ProgramLogin reports the missing server by returning 1 with a reason, not by
            // throwing.
            Assert.NotEmpty(error);
        }

        [Fact]
        public void DisposeClosesTheChannel()
        {
            KNmRrepa repa = Connect(server);
            repa.Dispose();
            // After Dispose, any further call throws a COMException.
            Assert.Throws<COMException>(() => repa.BuscarFechaServidor());
        }
    }
}
