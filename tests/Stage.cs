using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Xunit;

// The engine stand-in and port 42000 are one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The program as example/ starts it, in a folder of its own with the shipped configremote.txt,
/// driven through the engine stand-in's text screen, against the server stand-in or a fake peer.
/// </summary>
public class Stage : IDisposable
{
    protected static readonly string Shipped = AppDomain.CurrentDomain.BaseDirectory;
    protected readonly string folder = Path.Combine(Path.GetTempPath(), "stage-" + Guid.NewGuid());
    protected ConfigServer.Server server;
    protected List<string> screen = new List<string>();
    private StreamReader requests;
    private StreamWriter writer;
    private TcpListener fake;
    private readonly List<TcpClient> sockets = new List<TcpClient>();

    public Stage()
    {
        Directory.CreateDirectory(folder);
        File.Copy(Path.Combine(Shipped, "configremote.txt"), Path.Combine(folder, "configremote.txt"));
        Environment.CurrentDirectory = folder;
        Engine.Reset();
    }

    protected void StartServer()
    {
        server = new ConfigServer.Server(Path.Combine(Shipped, "server-data.txt"));
        server.Start(42000);
    }

    protected void StartProgram()
    {
        Program.BuildScene();
        Frame();
    }

    protected List<string> Frame()
    {
        screen = Engine.Frame();
        return screen;
    }

    protected string Screen()
    {
        return string.Join("\n", screen);
    }

    /// <summary>Steps frames until a line (after the line holding "after") holds the text; its number.</summary>
    protected int WaitFor(string text, string after = null, double seconds = 10)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (true)
        {
            int start = after == null ? 0 : screen.FindIndex(l => l.Contains(after));
            int line = start < 0 ? -1 : screen.FindIndex(start, l => l.Contains(text));
            if (line >= 0)
            {
                return line;
            }
            if (DateTime.Now > end)
            {
                throw new Xunit.Sdk.XunitException("No " + text + " on the screen:\n" + Screen());
            }
            Thread.Sleep(20);
            Frame();
        }
    }

    protected void WaitUntilGone(string text, double seconds = 10)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (Screen().Contains(text))
        {
            Assert.True(DateTime.Now < end, "Still " + text + " on the screen:\n" + Screen());
            Thread.Sleep(20);
            Frame();
        }
    }

    protected void Click(string text, string after = null)
    {
        Engine.Click(WaitFor(text, after));
        Frame();
    }

    protected void Type(string field, string text, string after = null)
    {
        Engine.Type(WaitFor(field, after), text);
        Frame();
    }

    protected void Steps(double seconds)
    {
        for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(20))
        {
            Frame();
        }
    }

    /// <summary>One request to the server on a connection of the test's own: "ok argument" or "error argument".</summary>
    protected string Request(string command, string path, string argument = "")
    {
        if (writer == null)
        {
            TcpClient socket = new TcpClient();
            socket.Connect(IPAddress.Loopback, 42000);
            sockets.Add(socket);
            requests = new StreamReader(socket.GetStream());
            writer = new StreamWriter(socket.GetStream());
        }
        writer.Write(command + " t " + path + " " + ConfigServer.Server.Encode(argument) + "\n");
        writer.Flush();
        string[] reply = requests.ReadLine().Split(' ');
        return reply[2] + " " + ConfigServer.Server.Decode(reply[3]);
    }

    /// <summary>Asks again until it holds: the program's own requests travel on another connection.</summary>
    protected void Eventually(Func<bool> holds)
    {
        for (int i = 0; !holds(); i++)
        {
            Assert.True(i < 200, "The server never came to that state.");
            Thread.Sleep(20);
        }
    }

    protected void WaitForValue(string path, string value)
    {
        Eventually(() => Request("get", path) == "ok " + value);
    }

    protected string IdOf(string path)
    {
        return Request("get.id", path).Substring(3);
    }

    /// <summary>A peer in the server's place that the test speaks for; connections in the order they came.</summary>
    protected void StartFakeServer()
    {
        fake = new TcpListener(IPAddress.Loopback, 42000);
        fake.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        fake.Start();
    }

    protected StreamReader Accept(out StreamWriter toProgram)
    {
        TcpClient socket = fake.AcceptTcpClient();
        socket.ReceiveTimeout = 10000;
        sockets.Add(socket);
        toProgram = new StreamWriter(socket.GetStream());
        toProgram.AutoFlush = true;
        return new StreamReader(socket.GetStream());
    }

    /// <summary>The next request, blank lines skipped.</summary>
    protected static string[] NextRequest(StreamReader fromProgram)
    {
        string line;
        while ((line = fromProgram.ReadLine()) == string.Empty)
        {
        }
        return line.Split(' ');
    }

    public void Dispose()
    {
        Engine.Input("quit");
        Engine.Frame();
        sockets.ForEach(s => s.Close());
        if (server != null)
        {
            server.Stop();
        }
        if (fake != null)
        {
            fake.Stop();
        }
        Environment.CurrentDirectory = Shipped;
        Directory.Delete(folder, true);
    }
}
