// Plays the COM client's part: dotnet run --project example -- HOST PORT USER PASSWORD
using KNmRrepaBD;
using System;

var repa = new KNmRrepa();
// Host and port are both strings and are set before logging in.
repa.Set_Appserver(args[0], args[1]);
// A return of 1 means failure, with the reason in error; a return of 0 puts the user array in
// user.
int login = repa.ProgramLogin(new object[] { args[2], args[3] }, out object user, out string error);
if (login == 1)
{
    Console.WriteLine("ProgramLogin: 1, " + error);
    return;
}
Console.WriteLine("ProgramLogin: 0, user " + ((object[])user)[0]);

repa.EjecutarSQL(new object[] { "CREATE TABLE IF NOT EXISTS EMPLEADOS (CODIGO INTEGER, NOMBRE TEXT)" }, out _, out _);
// Values after the SQL bind in order as @p1 to @p4, inserting (1, Ana) and (2, Luis).
repa.EjecutarSQL(new object[] { "INSERT INTO EMPLEADOS VALUES (@p1, @p2), (@p3, @p4)", 1, "Ana", 2, "Luis" }, out _, out _);

object parameters = DBNull.Value, owner = null;
// A Count of -1 reads all rows, a null command text reads the whole table, and count receives the
// number of rows returned.
var rows = (object[])repa.AS_GetRecords("EMPLEADOS", -1, out int count, 0, null, ref parameters, ref owner);
Console.WriteLine(count + " rows in EMPLEADOS:");
foreach (object[] row in rows)
{
    Console.WriteLine(string.Join(" | ", row));
}
// Closes the channel, after which calls throw.
repa.Dispose();
