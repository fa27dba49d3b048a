/*
 * Drives the program's game-side screen end to end through the text screen and the helpers of
 * Stage, mostly against a server on port 42000. Each test reads the drawn lines, clicks or types
 * on them by line index, and checks results both on screen and by asking the server on the test's
 * own connection. The last tests use RehabConnexClientUnity directly: one with no connection at
 * all, one with a listener the test answers itself. Most tests call StartServer before
 * StartProgram; the Connection tests reverse or delay this.
 */
using System;
using System.IO;
using System.Threading;
using UnityEngine;
using Xunit;

public class GameLogicTests : Stage
{
    private const string Robot = "server.clients.armtrainer.devices.robot.slotsets.normalized.slots.";
    private const string Glove = "server.clients.sensors.devices.glove.slotsets.normalized.slots.";

    /// <summary>
    /// Counts the occurrences of text on the joined screen: splitting "a x b x" on "x" gives three
    /// pieces, so two.
    /// </summary>
    private int Count(string text)
    {
        return Screen().Split(new string[] { text }, StringSplitOptions.None).Length - 1;
    }

    [Fact]
    public void Start_TitleNamesTheConfiguredClientAndDevice()
    {
        StartServer();
        StartProgram();
        WaitFor("Button \"[ CONFIGURATION/PATCHING FOR ARMTRAINER/ROBOT ] ^\"");
    }

    [Fact]
    public void Start_DeviceOnlyWhenItDiffers_CommentsSkipped_NoFileMeansServices()
    {
        // A line starting with "#" is skipped and the device line equals the client, so the title
        // names only GLOVE.
        File.WriteAllText("configremote.txt", "#device x\nclient glove\ndevice glove\n");
        StartProgram();
        WaitFor("[ CONFIGURATION/PATCHING FOR GLOVE ] ^");
        // Quitting and resetting lets the same test start the program a second time after the file
        // is deleted.
        Engine.Input("quit");
        Frame();
        Engine.Reset();
        File.Delete("configremote.txt");
        StartProgram();
        WaitFor("[ CONFIGURATION/PATCHING FOR SERVICES ] ^");
    }

    [Fact]
    public void Connection_NotConnectedUntilTheServerIsUp()
    {
        StartProgram();
        WaitFor("TextField \"127.0.0.1\"");
        // Clicking before any server is up must leave the button still reading "Not connected".
        Click("Button \"Not connected ");
        WaitFor("Button \"Not connected ");
        StartServer();
        Click("Button \"Not connected ");
        WaitFor("Label \"Connected\"");
        WaitFor("Software is running");
    }

    [Fact]
    public void Connection_SetAndConnectUsesTheEditedAddress()
    {
        StartProgram();
        StartServer();
        Type("TextField \"127.0.0.1\"", "127.0.0.2");
        Click("SET & CONNECT");
        WaitFor("TextField \"127.0.0.2\"");
        Assert.Contains("Button \"Not connected ", Screen());
        Type("TextField \"127.0.0.2\"", "localhost");
        Click("SET & CONNECT");
        WaitFor("Label \"Connected\"");
    }

    [Fact]
    public void ConfiguredDevice_SlotsWithLabelsSignsAndPolledValues()
    {
        StartServer();
        StartProgram();
        WaitFor("Label \"Software is running\"");
        WaitFor("Label \"Difficulty (difficulty)\"");
        WaitFor("Label \"Start position(startposition)\"");
        int position = WaitFor("Label \"position\"");
        // The sign is drawn on the line right after the slot's label, ">" for position and "<" for
        // grip.
        Assert.Contains("\">\"", screen[position + 1]);
        int grip = WaitFor("Label \"grip\"");
        Assert.Contains("\"<\"", screen[grip + 1]);
        WaitFor("Label \"12\"", "Label \"position\"");
        // The value is changed on the server over the test's own connection, so the program only
        // shows it by polling, which is allowed three seconds.
        Request("set", Robot + "position", "77");
        WaitFor("Label \"77\"", "Label \"position\"", 3);
    }

    [Fact]
    public void ConfiguredDevice_MissingOneIsRetriedEveryTwoSecondsAndByRetry()
    {
        File.WriteAllText("configremote.txt", "client armtrainer\ndevice treadmill\n");
        StartServer();
        StartProgram();
        WaitFor("Button \"Software not yet started up! Run manually! [RETRY]\"");
        Click("Button \"debug\"");
        // The debug log shows the failed get.id for the treadmill device.
        WaitFor("[get.id] {server.clients.armtrainer.devices.treadmill}  > (replied) > (error)");
        Steps(2.5);
        int retried = Count("[get.id] {server.clients.armtrainer.devices.treadmill}");
        // The first try plus one timed retry in 2.5 seconds gives 2; 3 allows for a retry landing
        // at the edge of the interval.
        Assert.InRange(retried, 2, 3);
        Click("[RETRY]");
        Frame();
        // One RETRY click adds exactly one request, already logged after a single frame.
        Assert.Equal(retried + 1, Count("[get.id] {server.clients.armtrainer.devices.treadmill}"));
    }

    [Fact]
    public void Filters_ConfigSlotsOnlyAndAllConfigFields()
    {
        StartServer();
        StartProgram();
        WaitFor("Label \"grip\"");
        Click("Button \"[Show only config-slots]\"");
        WaitFor("Button \"[Show all slots]\"");
        // With config slots only, grip disappears while the playername config slot stays.
        Assert.DoesNotContain("Label \"grip\"", Screen());
        Assert.Contains("Label \"Player (playername)\"", Screen());
        Click("Button \"[Show all slots]\"");
        Click("Button \"[Config fields all]\"");
        WaitFor("Button \"[Config fields needed]\"");
        // With all config fields the label also carries the slot's server id, and the text field
        // and CONNECT button sit at fixed offsets of 3 and 5 lines below it.
        int difficulty = WaitFor("Label \"Difficulty (difficulty) " + IdOf(Robot + "difficulty") + "\"");
        Assert.Contains("TextField", screen[difficulty + 3]);
        Assert.Contains("Button \"CONNECT\"", screen[difficulty + 5]);
    }

    [Fact]
    public void SetValues_TextFieldConfigValuesAndRelayValue()
    {
        StartServer();
        StartProgram();
        // The "after" argument selects the first text field below the playername label.
        Type("TextField", "Anna Maier", "Player (playername)");
        Click("Button \"SET\"", "Player (playername)");
        WaitForValue(Robot + "playername", "Anna Maier");
        // Medium starts selected, matching the difficulty value 2 that
        // NetworkValues_GetSendAndClear reads.
        WaitFor("Button \"medium\" {displayFieldsButtonsSelected}");
        Click("Button \"hard\"");
        WaitFor("Button \"hard\" {displayFieldsButtonsSelected}");
        WaitForValue(Robot + "difficulty", "3");
        // The button copies the position slot's current value, 12, into startposition.
        Click("Button \"Take act. val: 12 \"");
        WaitForValue(Robot + "startposition", "12");
        Request("set", Robot + "startposition", "5");
        WaitFor("Label \"5\"", "Start position", 3);
    }

    [Fact]
    public void OtherDevices_ListedAndConfigured()
    {
        StartServer();
        StartProgram();
        WaitFor("Label \"grip\"");
        Click("Button \"[CONFIGURATION OF OTHER DEVICES]\"");
        // opening the list reloads it from the server
        Steps(0.5);
        WaitFor("Button \" glove\"");
        // not the configsystem client's registry, nor the connections' clients, which have no devices
        Assert.Equal(2, Count("{displayTitleBigStyleSelect}"));
        Assert.Contains("Button \" robot\"", Screen());
        Click("Button \" glove\"");
        WaitFor("Button \"sensors\"");
        WaitFor("Label \"force\"");
        // Choosing a device closes the list of other devices.
        Assert.DoesNotContain("{displayTitleBigStyleSelect}", Screen());
        Click("Button \"[ CONFIGURATION/PATCHING FOR ARMTRAINER/ROBOT ] ^\"");
        WaitFor("Label \"grip\"");
    }

    [Fact]
    public void Patching_ConnectDeviceSlotSendsThePatch()
    {
        StartServer();
        StartProgram();
        Click("Button \"CONNECT\"", "Label \"position\"");
        Click("Button \" glove\"");
        WaitFor("Button \"Force (force)\"");
        Click("Button \"[ ] Bend (bend)\"");
        // An empty patch list comes back as "ok ", so this waits until the program's patch has
        // reached the server.
        Eventually(() => Request("get", "patches") != "ok ");
        // A single patch is listed with a trailing comma, so "ok 12," becomes "12".
        string patch = Request("get", "patches").Substring(3).TrimEnd(',');
        Assert.Equal("ok " + IdOf(Robot + "position"), Request("get.argument", patch));
        // The patch node sits under the glove's bend slot as "patch" followed by its id, and its
        // argument is the robot position's id.
        Assert.Equal("ok root." + Glove + "bend." + "patch" + patch, Request("get.path", patch));
        // The program writes the glove bend path at the start of a line of pathToId.txt.
        Assert.Contains("\nroot." + Glove + "bend", File.ReadAllText("pathToId.txt"));
        WaitFor("Button \"bend\"", "Label \"position\"");
    }

    [Fact]
    public void Patches_FarEndConfiguredAndRemoved()
    {
        StartServer();
        // The patch exists before the program starts, so the program must find it when it loads.
        Request("patch", Glove + "bend", Robot + "position");
        StartProgram();
        // Clicking the patch's far end on the position row opens the glove's device, whose bend
        // row shows position.
        Click("Button \"bend\"", "Label \"position\"");
        WaitFor("Button \"sensors\"");
        WaitFor("Button \"position\"", "Label \"bend\"");
        Click("Button \"[ CONFIGURATION/PATCHING FOR ARMTRAINER/ROBOT ] ^\"");
        // The "x" after the position label removes the patch on the server, and the button then
        // disappears.
        Click("Button \"x\"", "Label \"position\"");
        Eventually(() => Request("get", "patches") == "ok ");
        WaitUntilGone("Button \"bend\"");
    }

    [Fact]
    public void Debug_ShowsMessagesAndSlotsAndSendsACommand()
    {
        StartServer();
        StartProgram();
        WaitFor("Label \"grip\"");
        Click("Button \"debug\"");
        WaitFor("Label \"DEBUG\"");
        WaitFor(": root." + Robot + "grip grip 0");
        // Each logged message shows the slot id in braces, followed by the reply status and the
        // encoded text.
        WaitFor("{" + IdOf(Robot + "grip") + "}// [ok] +input+||");
        Type("TextField \"get\"", "get.name");
        Type("TextField \"this\"", Robot + "grip");
        Click("Button \"send\"");
        // The reply to get.name on the robot grip path is logged as "replied", "ok" and the name
        // grip.
        WaitFor("[get.name] {" + Robot + "grip}  > (replied) > (ok) grip");
    }

    [Fact]
    public void Exit_QuitsTheProgram()
    {
        StartServer();
        StartProgram();
        Click("Button \"EXIT\"");
        Assert.True(Engine.HasQuit);
        // Exiting must also end the receive thread within two seconds.
        Assert.True(GameObject.Find("RehabConnexConfig").GetComponent<RehabConnexConfig>().thrInputConfigServiceClient.Join(2000));
    }

    [Fact]
    public void NetworkValues_GetSendAndClear()
    {
        StartServer();
        StartProgram();
        GameLogic game = GameObject.Find("GameLogic").GetComponent<GameLogic>();
        WaitFor("Label \"2\"", "Difficulty");
        // getNetworkValue takes only the slot's short name and returns the value already shown on
        // screen.
        Assert.Equal("2", game.getNetworkValue("difficulty"));
        game.sendNetworkValue("difficulty", "1");
        WaitForValue(Robot + "difficulty", "1");
        // Clearing the devices to configure removes their slots after a single frame.
        game.clearDevicesToConfig();
        Frame();
        Assert.DoesNotContain("Label \"grip\"", Screen());
    }

    [Fact]
    public void Arguments_EncodedBothWays()
    {
        StartServer();
        StartProgram();
        GameLogic game = GameObject.Find("GameLogic").GetComponent<GameLogic>();
        WaitFor("Label \"Player (playername)\"");
        game.sendNetworkValue("playername", "two words\nand+more");
        // A "+" in a sent value reaches the server as a space, while the line break survives.
        WaitForValue(Robot + "playername", "two words\nand more");
        // Continuation lines of a label are drawn indented by five spaces.
        WaitFor("Label \"two words\n     and more\"", "Player");
        Assert.Equal("two words\nand more", game.getNetworkValue("playername"));
    }

    [Fact]
    public void Patch_BothEndsFilled()
    {
        StartServer();
        string patch = Request("patch", Glove + "bend", Robot + "position").Substring(3);
        StartProgram();
        Click("Button \"debug\"");
        // The debug view lists the patch with both ends, each as id, path, name and label.
        WaitFor("{" + patch + "} slotA: " + IdOf(Glove + "bend") + "/root." + Glove + "bend/bend/Bend\n     slotB: "
            + IdOf(Robot + "position") + "/root." + Robot + "position/position/Position");
    }

    [Fact]
    public void SplitIds_CutsTheTrailingComma()
    {
        // The trailing comma must not produce a third, empty id.
        Assert.Equal(new[] { "4", "7" }, new RehabConnexClientUnity().splitIds("4,7,"));
    }

    [Fact]
    public void NotConnected_AnsweredErrorAtOnce()
    {
        // The client was never connected, so the reply status is already "error" when the call
        // returns.
        ConfigMessage message = new RehabConnexClientUnity().SendConfigMessageAndWaitForReply("get", "this", string.Empty);
        Assert.Equal("error", message.replyStatus);
    }

    [Fact]
    public void Reply_ForAnUnknownJobIsSkipped()
    {
        StartFakeServer();
        RehabConnexClientUnity library = new RehabConnexClientUnity();
        library.Connect("localhost", 42000);
        StreamWriter toLibrary;
        StreamReader fromLibrary = Accept(out toLibrary);
        // The returned message is filled in later by ProcessReplies, which the loop below calls
        // for at most 200 × 20 ms, about four seconds.
        ConfigMessage asked = library.SendConfigMessageAndWaitForReply("get.name", "7", string.Empty);
        // A request line is split on spaces, and the second field is its job id.
        string job = NextRequest(fromLibrary)[1];
        // The library must skip the reply for unknown job 999 and the blank line, then match the
        // real job.
        toLibrary.Write("reply 999 ok stray -\n\nreply " + job + " ok robot -\n");
        for (int i = 0; asked.replyStatus.Length == 0 && i < 200; i++)
        {
            Thread.Sleep(20);
            library.ProcessReplies();
        }
        Assert.Equal("robot", asked.replyArgument);
    }
}
