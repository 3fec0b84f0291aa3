// Stand-in for the game's backend server: starts the local server on 127.0.0.1 at GAME_SERVER_PORT (default 5080)
// and runs until the process ends. GAME_SERVER_TIME_OFFSET (seconds) puts its clock that far ahead of its start.
using System;
using System.Globalization;
using System.Threading;

namespace GameServer {
    public static class Program {
        public static void Main(string[] args) {
            string setting = Environment.GetEnvironmentVariable("GAME_SERVER_PORT");
            int port = string.IsNullOrEmpty(setting) ? 5080 : int.Parse(setting);
            Server server = new Server();
            server.Start(port);
            // Set after Start: the event schedule and the days count from the real start, so the offset moves the clock past them.
            string offset = Environment.GetEnvironmentVariable("GAME_SERVER_TIME_OFFSET");
            if (!string.IsNullOrEmpty(offset)) Server.TimeOffset = double.Parse(offset, CultureInfo.InvariantCulture);
            Console.WriteLine("Game server stand-in listening on http://127.0.0.1:" + port + "/ (mobile/, test/)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
