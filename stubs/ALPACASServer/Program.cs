// Entry point of the stand-in ALPACAS server (see Server.cs):
//   dotnet run --project stubs/ALPACASServer -- [users.json] [port]
using System;
using System.IO;
using System.Threading;

namespace ALPACASServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string users = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "users.json");
            int port = args.Length > 1 ? int.Parse(args[1]) : 5150;
            Server server = new Server(users);
            server.Start(port);
            Console.WriteLine("ALPACAS stand-in server on 127.0.0.1:" + server.Port + " (users: " + users + "). Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
