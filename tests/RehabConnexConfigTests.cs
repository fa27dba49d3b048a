/*
 * Drives the configuration panel drawn under the label RehabConnexConfiguration, through the text
 * screen and the helpers of Stage. Most tests run against a server on port 42000 and check the
 * panel's device, patch, client, structure and console sections, confirming effects with the
 * test's own server requests. The last two tests take the server's place themselves. They accept
 * the game logic's connection first and the panel's second, then write raw reply lines to check
 * how the panel parses them and numbers its jobs.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

public class RehabConnexConfigTests : Stage
{
    /// <summary>
    /// Used as the "after" anchor so that matches come from the panel, not from the game-side
    /// screen drawn above it.
    /// </summary>
    private const string Panel = "Label \"RehabConnexConfiguration\"";
    private const string Position = "server.clients.armtrainer.devices.robot.slotsets.normalized.slots.position";
    private const string Vibration = "server.clients.sensors.devices.glove.slotsets.normalized.slots.vibration";

    /// <summary>Clicks the toggle that stands before a section's title.</summary>
    private void Open(string section)
    {
        // WaitFor returns the title's line index, so one less is the toggle drawn just before it.
        Engine.Click(WaitFor("Label \"" + section + "\"", Panel) - 1);
        Frame();
    }

    private string[] Ids(string list)
    {
        // Drops the leading "ok " and the empty entry left by the trailing comma: "ok 3,5," gives
        // "3" and "5".
        return list.Substring(3).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void Start_NamesItselfAndLoadsTheDevices()
    {
        StartServer();
        StartProgram();
        WaitFor("Button \"----devices*-[3]---\"", Panel);
        WaitFor("Button \"glove\"", Panel);
        // The panel registers itself as a client named Configuration-Admin.
        Assert.Contains("ok Configuration-Admin", Ids(Request("get", "clients")).Select(id => Request("get.name", id)));
    }

    [Fact]
    public void Start_WithoutServerSaysSoAndTheProgramGoesOn()
    {
        TextWriter console = Console.Out;
        StringWriter written = new StringWriter();
        Console.SetOut(written);
        try
        {
            StartProgram();
        }
        finally
        {
            // Restored in finally so a failing start does not leave the console redirected for
            // later tests.
            Console.SetOut(console);
        }
        Assert.Contains("Could not Connect on 127.0.0.1", written.ToString());
        Frame();
        WaitFor("Button \"Not connected ");
        WaitFor("Button \"----devices*----\"", Panel);
        // Without a connection, loading the list must still let the frame be drawn to its end,
        // down to the Console label.
        Click("Button \"Load list\"");
        Assert.Contains("Label \"Console\"", Screen());
    }

    [Fact]
    public void Patches_ListedAndRemoved()
    {
        StartServer();
        string patch = Request("patch", Position, Vibration).Substring(3);
        StartProgram();
        Click("Button \"Load list\"");
        // A patch line shows the patch id and its path under the first slot, then the second
        // slot's id and path after the arrow.
        WaitFor("Label \"  " + patch + " : root." + Position + ".patch" + patch + " --> " + IdOf(Vibration) + " :root." + Vibration + " \"");
        Click("Button \"x\"", "Button \"Load list\"");
        Eventually(() => Request("get", "patches") == "ok ");
        WaitUntilGone(" --> ");
    }

    [Fact]
    public void AddPatch_FromTheFirstColumnsSlotToTheSecondsSlot()
    {
        StartServer();
        StartProgram();
        // Picks robot in the GAME DEVICE column as the patch's first end.
        Click("Button \"robot\"", "GAME DEVICE");
        Click("Button \"----slotsets*----\"");
        Click("Button \"normalized\"");
        // the frame of the choice is drawn to its end
        Assert.Contains("Label \"Console\"", Screen());
        Click("Button \"position\"", "----slots*----");
        Click("Button \"glove\"", "Button \"----devices*-");
        // The chosen device is marked with "*", so anchoring on "glove*" reaches the second
        // column's slotsets, not the first's.
        Click("Button \"----slotsets*----\"", "Button \"glove*\"");
        Click("Button \"normalized\"", "Button \"glove*\"");
        Click("Button \"vibration\"");
        Click("Button \"add patch\"");
        WaitFor(" : root." + Position + ".patch");
        WaitFor(" --> " + IdOf(Vibration) + " :root." + Vibration);
    }

    [Fact]
    public void Clients_ListedReloadedAndRemoved()
    {
        StartServer();
        StartProgram();
        Open("Clients");
        WaitFor("Label \"Configuration-Admin:\"");
        string platform = IdOf("server.clients.platform");
        Click("Button \"Load List\"");
        // The control just before the client's label removes that client.
        Engine.Click(WaitFor("Label \"platform:\"") - 1);
        Frame();
        // The platform client's id must vanish from the server's client list.
        Eventually(() => !Ids(Request("get", "clients")).Contains(platform));
        Assert.DoesNotContain("platform:", Screen());
    }

    [Fact]
    public void Structure_ShowsTheServersTree()
    {
        StartServer();
        StartProgram();
        Open("Structure");
        Click("Button \"LoadStructure\"");
        // Each client appears in the tree indented, with its server id.
        WaitFor("     armtrainer (client " + IdOf("server.clients.armtrainer") + ")");
    }

    [Fact]
    public void ConsoleCommand_SendsAnyCommand()
    {
        StartServer();
        StartProgram();
        Open("ConsoleCommand");
        // The fields start as "set", "root.server" and "RehabConnex"; filling path and argument
        // sends a set to the position slot.
        Type("TextField \"root.server\"", Position);
        Type("TextField \"RehabConnex\"", "55");
        Click("Button \"send\"", Panel);
        WaitForValue(Position, "55");
    }

    [Fact]
    public void Console_NewestFirstCutTo600()
    {
        StartServer();
        StartProgram();
        WaitFor("Button \"registry\"", Panel);
        Open("Console");
        Open("ConsoleCommand");
        Type("TextField \"set\"", "get.name");
        Type("TextField \"root.server\"", Position);
        Click("Button \"send\"", Panel);
        // Screen lines begin with "[n] ", so the text area itself starts after the first space.
        int console = WaitFor("TextArea \"> reply job", "Label \"Console\"");
        string text = screen[console];
        Assert.StartsWith("TextArea \"> reply job", text.Substring(text.IndexOf(' ') + 1));
        // The newest reply, the name of position, must appear within the first 60 characters.
        Assert.Contains(" ok position -", text.Substring(0, 60));
        string shown = text.Substring(text.IndexOf('"') + 1, text.LastIndexOf('"') - text.IndexOf('"') - 1);
        // After removing the five-space continuation indent, the shown text is exactly 600
        // characters.
        Assert.Equal(600, shown.Replace("\n     ", "\n").Length);
    }

    [Fact]
    public void Corner_HidesAndShowsThePanel_QuitStopsTheReceiveThread()
    {
        StartServer();
        StartProgram();
        // The control before the panel's label hides the panel, and the "x" after the debug button
        // brings it back.
        Engine.Click(WaitFor(Panel) - 1);
        WaitUntilGone(Panel);
        Engine.Click(WaitFor("Button \"x\"", "Button \"debug\""));
        WaitFor(Panel);
        Engine.Input("quit");
        Frame();
        Assert.True(GameObject.Find("RehabConnexConfig").GetComponent<RehabConnexConfig>().thrInputConfigServiceClient.Join(2000));
    }

    [Fact]
    public void ErrorReply_ShowsInTheConsole()
    {
        StartServer();
        StartProgram();
        WaitFor("Button \"registry\"", Panel);
        Open("Console");
        Open("ConsoleCommand");
        Type("TextField \"set\"", "remove");
        Type("TextField \"root.server\"", "no.such.node");
        Click("Button \"send\"", Panel);
        // The error argument arrives encoded with "+" in place of spaces.
        int console = WaitFor(" error no+node+at+no.such.node -", "Label \"Console\"");
        Assert.Matches("^\\[\\d+\\] TextArea \"> reply job\\d+ error no\\+node", screen[console]);
    }

    [Fact]
    public void Replies_HandledWhileThePanelIsDrawnAndSends()
    {
        StartFakeServer();
        StartProgram();
        StreamWriter toGameLogic;
        // The game logic connects first and the panel second, so the second accepted socket is the
        // panel's.
        Accept(out toGameLogic);
        StreamWriter toPanel;
        StreamReader fromPanel = Accept(out toPanel);
        // One reply line carries 2000 ids, 100 through 2099.
        toPanel.Write("reply job4 ok " + string.Concat(Enumerable.Range(100, 2000).Select(i => i + ",")) + " -\n");
        // Clicks at least 20 times and until the last id shows; each frame must still reach the
        // Console label.
        for (int clicks = 0; !Screen().Contains("Button \"2099\"") || clicks < 20; clicks++)
        {
            Engine.Click(WaitFor("Button \"----devices", Panel));
            Frame();
            Assert.Contains("Label \"Console\"", Screen());
        }
        Steps(0.5);
        Open("Structure");
        Click("Button \"LoadStructure\"");
        // every request in turn takes the next job id
        string[] request;
        // The loop ends at the request whose third field, the path, is "structure".
        for (int job = 1; (request = NextRequest(fromPanel))[2] != "structure"; job++)
        {
            Assert.Equal("job" + job, request[1]);
        }
    }

    [Fact]
    public void Replies_SplitOrManyInOneRead_ShortLinesAndUnknownJobsSkipped_ArgumentsDecoded()
    {
        StartFakeServer();
        StartProgram();
        StreamWriter toGameLogic;
        Accept(out toGameLogic);
        StreamWriter toPanel;
        StreamReader fromPanel = Accept(out toPanel);
        // Skips the panel's first four requests so the next job awaiting a reply is job4.
        for (int i = 0; i < 4; i++)
        {
            NextRequest(fromPanel);
        }
        toPanel.Write("reply job4 ok 5,");
        Thread.Sleep(200);
        // The reply arrives in two writes 200 ms apart and must be joined before it is parsed into
        // ids 5 and 6.
        toPanel.Write("6, -\n");
        // Each listed id leads to a get.name request with the next job id and the id as path.
        Assert.Equal(new[] { "get.name", "job5", "5" }, NextRequest(fromPanel).Take(3));
        Assert.Equal(new[] { "get.name", "job6", "6" }, NextRequest(fromPanel).Take(3));
        // One write carries several replies: two are decoded, job99 is unknown, and the short
        // "reply job5" line must be skipped.
        toPanel.Write("reply job5 ok left+glove -\nreply job6 ok two%13lines -\nreply job99 ok stray -\nreply job5\n");
        WaitFor("Button \"left glove\"", Panel);
        Steps(0.2);
        Assert.Contains("Button \"two\n     lines\"", Screen());
        // The reply for the unknown job must never reach the screen.
        Assert.DoesNotContain("stray", Screen());
    }
}
