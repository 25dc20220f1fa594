// Runs the SQL Server stand-in: mono SqlServer.exe [port] [database file]; the port is 1433
// and the file lis.db in the working folder unless given. A new file gets the seed rows.
using System;
using System.IO;
using System.Threading;

public static class Program
{
    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
        string file = args.Length > 1 ? args[1] : "lis.db";
        new TdsServer(port, file).Start();
        Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + port + ", data in " + Path.GetFullPath(file));
        Thread.Sleep(Timeout.Infinite);
    }
}
