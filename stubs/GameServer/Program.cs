// Stand-in for the game's backend server: starts the local server on 127.0.0.1 at GAME_SERVER_PORT (default 5080)
// and runs until the process ends.
using System;
using System.Threading;

namespace GameServer {
    public static class Program {
        public static void Main(string[] args) {
            string setting = Environment.GetEnvironmentVariable("GAME_SERVER_PORT");
            int port = string.IsNullOrEmpty(setting) ? 5080 : int.Parse(setting);
            Server server = new Server();
            server.Start(port);
            Console.WriteLine("Game server stand-in listening on http://127.0.0.1:" + port + "/ (mobile/, test/)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
