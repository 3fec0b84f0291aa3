using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the start (example/) as the README does, against the game-server stand-in on a loopback port,
/// with one player's data folder, and gives back what it printed.
/// </summary>
public class GameRun
{
    static readonly int port = startServer();
    public static int Port { get { return port; } }
    public readonly string DataPath = Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>The Cognito service's folder, shared by the phones of this test run only.</summary>
    static readonly string cognitoService = Path.Combine(Path.GetTempPath(), "cognito-test-" + Guid.NewGuid().ToString("N"));

    static int startServer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int free = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        new GameServer.Server().Start(free);
        return free;
    }

    const string F = "Ingame.CoreGameViewContext.FactoryContexts.";

    /// <summary>The tutorial's first part as a player plays it (tap, sell, build wood, club and arrows, earning while away),
    /// after which the guest is registered with the server.</summary>
    public static readonly string[] Registered = {
        "call " + F + "0.ProductionContext.OnSpeedup", "wait 3", "call " + F + "0.StorageContext.Sell", "call " + F + "0.ConstructionContext.BuyContext.OnClick",
        "away 300", "call " + F + "0.StorageContext.Sell", "wait 0.2", "call " + F + "1.OnSelect", "call " + F + "1.ConstructionContext.BuyContext.OnClick",
        "away 300", "call " + F + "0.StorageContext.Sell", "wait 0.2", "call " + F + "2.OnSelect", "call " + F + "2.ConstructionContext.BuyContext.OnClick",
        "wait 3" };

    public static double Number(string text) { return double.Parse(text, System.Globalization.CultureInfo.InvariantCulture); }

    /// <summary>Exceptions that escaped the game's scripts in the last run.</summary>
    public List<string> ScriptErrors = new List<string>();

    /// <summary>Starts the game, runs the commands, and returns the printed lines (the first is the load result).</summary>
    public List<string> Play(params string[] commands)
    {
        var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll")) {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        info.Environment["PERSISTENT_DATA_PATH"] = DataPath;
        info.Environment["WEB_HOST_MAP"] = "api.gamebackend.example=http://127.0.0.1:" + port;
        info.Environment["COGNITO_SERVICE_PATH"] = cognitoService;
        var process = Process.Start(info);
        var errors = new List<string>();
        int stack = 0;
        process.ErrorDataReceived += (s, e) => {
            if (e.Data == null) return;
            if (e.Data.StartsWith("[Error] System.")) stack = 8;
            if (stack > 0 && stack-- > 0) lock (errors) errors.Add(e.Data);
        };
        process.BeginErrorReadLine();
        foreach (var command in commands) process.StandardInput.WriteLine(command);
        process.StandardInput.Close();
        var lines = new List<string>();
        string line;
        while ((line = process.StandardOutput.ReadLine()) != null) lines.Add(line);
        Assert.True(process.WaitForExit(120000), "the game did not end");
        process.WaitForExit();
        ScriptErrors = errors;
        return lines;
    }

    /// <summary>Plays the tutorial's first part (Registered), checks that the guest is now a registered player, then runs
    /// the commands and returns what they printed.</summary>
    public List<string> LoadedAsRegistered(params string[] commands)
    {
        var output = Loaded(Registered.Append("get Storage.BaseStorage.IsGuest").Concat(commands).ToArray());
        Assert.Equal("False", output[0]);
        return output.Skip(1).ToList();
    }

    /// <summary>Runs the commands and returns the printed lines after the load line.</summary>
    public List<string> Loaded(params string[] commands)
    {
        var lines = Play(commands);
        Assert.Equal("loaded: Running", lines[0]);
        Assert.True(ScriptErrors.Count == 0, string.Join("\n", ScriptErrors));
        return lines.Skip(1).ToList();
    }
}
