/*
 * Connects a Unity component over TCP to a configuration server, keeps a local model of its
 * clients, devices, patches, slotsets and slots, and draws an immediate-mode panel for browsing
 * that model and for adding or removing patches. Each outgoing command is written as one text line
 * "command jobN path argument", recorded in a history list, and its job id is returned to the
 * caller. A background thread started in Start reads the socket, splits the text into lines and
 * passes each line to ProcessDataReceived. That method finds the original command by job id and
 * lets ProcessDataReceivedReply update the node lists. Many replies trigger further requests, such
 * as name, path and type lookups for each new id. OnGUI on the main thread reads the same lists
 * and fields, and both sides take lock(this) around that work.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;

/// <summary>
/// This Class helps to create a upper-interface to specify structures of RehabConnex
/// </summary>
public class RehabConnexConfig : MonoBehaviour
{
    /// <summary>
    /// Toggled by the small "x" button in the top-left corner; when false, OnGUI draws only that
    /// button.
    /// </summary>
    public bool configBoxVisible = true;
    public GameObject gameConnection;
    public bool useClientForConfig = true;
    /// <summary>
    /// Origin of the panel in GUI pixels; containerTopFlow is reset to containerTop at the start of
    /// every OnGUI pass.
    /// </summary>
    private int containerLeft = 10;
    private int containerTop = 10;
    /// <summary>
    /// Vertical layout cursor for OnGUI: each drawn row adds its height, mostly 25, so the next
    /// control lands below it.
    /// </summary>
    private int containerTopFlow;
    private int boxSendX;
    private int boxSendY = 100;
    private System.Net.Sockets.NetworkStream netStream;
    /// <summary>
    /// Receive buffer for ReceiveData, sized in Start to the socket's ReceiveBufferSize before the
    /// reader thread starts.
    /// </summary>
    public byte[] bytes;
    public string data;
    public GUIStyle styleTitle;
    public GUIStyle styleTextHead;
    public GUIStyle styleTableHeader;
    public GUIStyle styleText;
    private bool showDevicesDebug = false;
    private bool showStructureDebug = false;
    private bool showConsoleCommand = false;
    /// <summary>
    /// Initial values of the console command fields. The counter field is shown and editable, but
    /// the send button uses only the command, path and argument fields, so SendConfigMessageConnex
    /// assigns its own job id.
    /// </summary>
    private int consoleSendCounter = 0;
    private string consoleSendCmd = "set";
    private string consoleSendCounterString = "job1";
    private string consoleSendPath = "root.server";
    private string consoleSendArgument = "RehabConnex";
    private bool showConsole = false;
    /// <summary>
    /// Log shown in the console text area. Sent and received lines are prepended, so the newest
    /// text is at the top.
    /// </summary>
    private string consoleText = "RehabConnex";
    /// <summary>
    /// Column whose control was clicked last (0 = input device, 1 = game device); get.objects
    /// replies attach their results to the selection of this column.
    /// </summary>
    private int workSetting = 0;
    public StringBuilder sb = new StringBuilder();
    public StreamWriter swSender;
    public StreamReader srReceiver;
    public TcpClient tcpClient;
    public IPAddress ipAddr;
    public bool Connected;
    private bool debugClass;
    public Thread thrInputConfigServiceClient;
    public Thread thrUpdateConfigServiceClient;
    public NetworkStream networkStream;
    /// <summary>
    /// Job id of the last structure request; a reply carrying this id is copied into structureDebug
    /// for the Structure text area.
    /// </summary>
    private string structureWaitJobId = string.Empty;
    private string structureDebug = string.Empty;
    /// <summary>
    /// Counter behind job ids. It is incremented before each send, so the first message is job1,
    /// the next job2, and so on.
    /// </summary>
    public int configConnectionId = 0;
    private string devicesJobId = string.Empty;
    /// <summary>
    /// Entry count of the last clients or devices list reply, including empty entries. It stays -1
    /// until such a reply arrives, which hides the count on the devices buttons.
    /// </summary>
    private Int32 devicesAmount = -1;
    ArrayList arrClients = new ArrayList();
    /// <summary>
    /// Two-slot selection lists indexed by column (0 = input device, 1 = game device). A null slot
    /// means nothing is selected there, and every entry of that level is listed.
    /// </summary>
    ArrayList selectDeviceNode = new ArrayList();
    ArrayList arrDevices = new ArrayList();
    private string slotsetsJobId = string.Empty;
    ArrayList selectSlotsetNode = new ArrayList();
    private string slotsJobId = string.Empty;
    ArrayList selectSlotNode = new ArrayList();
    ArrayList arrPatches = new ArrayList();
    /// <summary>
    /// Master list of every node known locally, whatever its kind. Lookups by id and the duplicate
    /// check scan it, and every add goes through that check, so each id is stored at most once.
    /// </summary>
    ArrayList arrNodes = new ArrayList();
    private bool patchesVisible = true;
    private string connectionName = "Configuration-Admin";
    private string ip = "127.0.0.1";
    private int port = 42000;
    /// <summary>
    /// Received text not yet split into lines; ProcessDataReceived removes each complete line and
    /// leaves any partial tail for the next read.
    /// </summary>
    public string stringBuffer = string.Empty;
    /// <summary>
    /// History of sent messages used to match replies by job id. Entries are only added, so the
    /// list grows with every send and each lookup scans it linearly.
    /// </summary>
    ArrayList arrConfigMessageSent = new ArrayList();

    void Start()
    {
        // Each selection list gets two entries so that indexes 0 and 1 exist. The Node objects
        // only make room and are replaced by null at once, meaning nothing is selected yet.
        selectDeviceNode.Add(new Node());
        selectDeviceNode.Add(new Node());
        selectDeviceNode[0] = null;
        selectDeviceNode[1] = null;
        selectSlotsetNode.Add(new Node());
        selectSlotsetNode.Add(new Node());
        selectSlotsetNode[0] = null;
        selectSlotsetNode[1] = null;
        selectSlotNode.Add(new Node());
        selectSlotNode.Add(new Node());
        selectSlotNode[0] = null;
        selectSlotNode[1] = null;
        System.Console.WriteLine("--------Start()-------------");
        ipAddr = System.Net.IPAddress.Parse(ip);
        tcpClient = new System.Net.Sockets.TcpClient();
        // If the connection fails, the method returns before the writer and the reader thread are
        // created, so the panel still draws but never receives data.
        try
        {
            tcpClient.Connect(ipAddr, port);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine("Could not Connect on " + ipAddr + ":port" + ex.ToString());
            return;
        }
        swSender = new System.IO.StreamWriter(tcpClient.GetStream());
        swSender.Flush();
        // This first message, job1, sets the path "this" to the connection name. It goes out
        // before the reader thread starts, and the reply waits in the socket until the thread
        // reads it.
        SendConfigMessageConnex("set", "this", string.Empty + this.connectionName);
        netStream = tcpClient.GetStream();
        networkStream = tcpClient.GetStream();
        // bytes and networkStream must be set before the thread starts, because ReceiveData reads
        // into them straight away.
        bytes = new byte[tcpClient.ReceiveBufferSize];
        thrInputConfigServiceClient = new Thread(new ThreadStart(ReceiveData));
        thrInputConfigServiceClient.Start();
        // These requests take job2, job3 and job4, after job1 above. Their replies fill
        // arrClients, arrPatches and arrDevices through ProcessDataReceivedReply.
        this.SendConfigMessageConnex("get", "clients", string.Empty);
        this.SendConfigMessageConnex("get", "patches", string.Empty);
        this.SendConfigMessageConnex("get", "devices", string.Empty);
    }

    public void FixedUpdate()
    {
    }

    /// <summary>
    /// For convenience to complete needed data of node
    /// </summary>
    /// <param name="nodeId"></param>
    public void RehabConnexCompleteInternalAttributeById(string nodeId)
    {
        // Sends five separate requests, each with its own job id, and returns without sending
        // anything for an empty id. ProcessDataReceivedReply handles the get.name, get.argument,
        // get.nodetype and get.path replies by their original command; get.id has no branch there
        // and only shows up in the console.
        if (!nodeId.Equals(string.Empty))
        {
            this.SendConfigMessageConnex("get.id", string.Empty + nodeId, string.Empty);
            this.SendConfigMessageConnex("get.name", string.Empty + nodeId, string.Empty);
            this.SendConfigMessageConnex("get.path", string.Empty + nodeId, string.Empty);
            this.SendConfigMessageConnex("get.argument", string.Empty + nodeId, string.Empty);
            this.SendConfigMessageConnex("get.nodetype", string.Empty + nodeId, string.Empty);
        }
    }

    public void RehabConnexGetNodeNameById(string nodeId)
    {
        // Requests only the name. The reply reaches UpdateNodeName through UpdateDeviceName and
        // sets the name on the node with this id, if that node exists locally.
        if (!nodeId.Equals(string.Empty))
        {
            this.SendConfigMessageConnex("get.name", string.Empty + nodeId, string.Empty);
        }
    }

    /// <summary>
    /// Adds a patch between two nodes, new patch-id will be automatically assigned.
    /// 
    /// To recieve the new ID of this new patch use: SendConfigMessageConnex("get", "patches", string.Empty);
    /// or RehabConnexRefreshPatches(); which will call get.
    /// </summary>
    /// <param name="nodeIdA"></param>
    /// <param name="nodeIdB"></param>
    public void RehabConnexAddPatch(string nodeIdA, string nodeIdB)
    {
        // Sent as "patch idA idB". The second id travels in the argument field, so it is encoded
        // like any argument. Nothing is added locally; the new patch appears only after a later
        // get patches reply.
        if ((!nodeIdA.Equals(string.Empty)) && (!nodeIdB.Equals(string.Empty)))
        {
            this.SendConfigMessageConnex("patch", string.Empty + nodeIdA, string.Empty + nodeIdB);
        }
    }

    /// <summary>
    /// After call of RehabConnexRefreshPatches( ... ) use arrPatches for an iteration.
    /// 
    /// Retrieve List of patches
    /// </summary>
    public void RehabConnexRefreshPatches()
    {
        // The patches are copied first because removing from arrPatches while enumerating it would
        // throw. Each patch is also taken out of arrNodes, so the duplicate check lets it be added
        // again when the get patches reply arrives.
        ArrayList remove = new ArrayList();
        foreach (Node n in arrPatches)
        {
            remove.Add(n);
        }
        foreach (Node n in remove)
        {
            arrNodes.Remove(n);
            arrPatches.Remove(n);
        }
        this.SendConfigMessageConnex("get", "patches", string.Empty);
    }

    /// <summary>
    /// Can be used to remove all nodes by their ID.
    /// </summary>
    /// <param name="nodeId"></param>
    public void RehabConnexRemoveNodeById(string nodeId)
    {
        if (!nodeId.Equals(string.Empty))
        {
            // Only sends the remove command. The local lists are not changed here, so callers
            // refresh or remove the entry themselves, as OnGUI does.
            this.SendConfigMessageConnex("remove", string.Empty + nodeId, string.Empty);
        }
    }

    public void AddClient(string clientId)
    {
        // The node is built before the check but stored only when no node in arrNodes has this id.
        // For a duplicate, the existing node keeps its place and its type.
        Node n = new Node();
        n.nodeType = "client";
        n.id = string.Empty + clientId;
        if (!checkExistsNode(clientId))
        {
            arrClients.Add(n);
            arrNodes.Add(n);
        }
    }

    public void AddDevice(string deviceId)
    {
        // Same rule as AddClient, but the node goes into arrDevices; an id already known, for
        // example as a client, is not listed as a device.
        Node n = new Node();
        n.nodeType = "device";
        n.id = string.Empty + deviceId;
        if (!checkExistsNode(deviceId))
        {
            arrDevices.Add(n);
            arrNodes.Add(n);
        }
    }

    public bool checkExistsNode(string nodeId)
    {
        // Linear search by exact, case-sensitive id over every node. An empty id counts as not
        // existing, after a printed message; the list parsers skip empty entries before they call
        // here.
        if (nodeId.Equals(string.Empty))
        {
            print("AddNoteTo( " + nodeId + " ) No corret ID!");
            return false;
        }
        foreach (Node n in this.arrNodes)
        {
            if (n.id.Equals(nodeId))
            {
                return true;
            }
        }
        return false;
    }

    public void UpdateDeviceName(string deviceId, string deviceName)
    {
        // Renames any node with this id, not only devices; get.name replies for slotsets and slots
        // come through here too.
        this.UpdateNodeName(deviceId, deviceName);
    }

    public void AddPatch(string patchId)
    {
        Node n = new Node();
        n.nodeType = "patch";
        n.id = string.Empty + patchId;
        // Unlike AddClient, an empty id returns before the check. Splitting an empty patches list
        // gives one empty entry, and this keeps that entry out of arrPatches.
        if (patchId.Equals(string.Empty))
            return;
        if (!checkExistsNode(patchId))
        {
            arrPatches.Add(n);
            arrNodes.Add(n);
        }
    }

    /// <summary>
    /// If nodeId is already there, nothing will be done. Otherwise new node will be been added to the mature cotaining the tree.
    /// </summary>
    /// <param name="nodeId"></param>
    /// <param name="parentNode"></param>
    public Node AddNoteTo(string nodeId, Node parentNode)
    {
        // Returns the new node, or null both for an empty id and for an id already known. In the
        // second case the existing node is not attached to parentNode, so an id already present
        // elsewhere never becomes a child here. The new node's nodeType is not set here; a later
        // get.nodetype reply can fill it.
        print("AddNoteTo( " + nodeId + "," + parentNode + " )");
        if ((nodeId.Equals(string.Empty)) || (nodeId == null))
        {
            return null;
        }
        if (!checkExistsNode(nodeId))
        {
            Node n = new Node();
            n.id = nodeId;
            if (parentNode != null)
            {
                parentNode.children.Add(n);
            }
            this.arrNodes.Add(n);
            return n;
        }
        return null;
    }

    public Node GetNodeById(string nodeID)
    {
        // Returns the first node in arrNodes with this exact id, or null. The result is the same
        // instance held in the kind-specific lists, so changes to it show everywhere.
        if ((nodeID.Equals(string.Empty)) || (nodeID == null))
        {
            return null;
        }
        foreach (Node n in this.arrNodes)
        {
            if (n.id.Equals(nodeID))
            {
                return n;
            }
        }
        return null;
    }

    public void UpdateNodeName(string nodeId, string nodeName)
    {
        // Sets the name on every node with this id without stopping at the first match; because
        // ids are unique in arrNodes, that is at most one node. An unknown id changes nothing.
        print("nodeId( " + nodeId + ", " + nodeName + " )");
        if ((nodeId.Equals(string.Empty)) || (nodeId == null))
        {
            return;
        }
        foreach (Node n in this.arrNodes)
        {
            if (n.id.Equals(nodeId))
            {
                n.name = nodeName;
            }
        }
    }

    public void UpdateNodePath(string nodeId, string nodePath)
    {
        // Same lookup as UpdateNodeName, applied to path. The get.path reply branch sets path
        // directly and does not call this method.
        print("UpdateNode( " + nodeId + ", " + nodePath + " )");
        if ((nodeId.Equals(string.Empty)) || (nodeId == null))
        {
            print("UpdateNodeName( " + nodeId + "," + nodePath + " ) No corret ID!");
            return;
        }
        foreach (Node n in this.arrNodes)
        {
            if (n.id.Equals(nodeId))
            {
                n.path = nodePath;
            }
        }
    }

    public void DebugNodes()
    {
        // Prints the two device selections and then one numbered line per node, counting from 1.
        int counter = 0;
        print("DebugNode().--------------DEBUG.SELECTED-----------------");
        print("DebugNode()." + selectDeviceNode[0]);
        print("DebugNode()." + selectDeviceNode[1]);
        print("DebugNode().--------------DEBUG.NODES-----------------");
        foreach (Node n in this.arrNodes)
        {
            counter++;
            print("DebugNode()." + counter +
                "/" + n.id +
                "/type:" + n.nodeType +
                "/name:" + n.name +
                "/argument:" + n.argument +
                "/path:" + n.path);
        }
    }

    public void OnGUI()
    {
        // Unity calls OnGUI several times per frame, so the layout is rebuilt from containerTop on
        // every call. A GUI.Button returns true only in the pass where it was clicked, and its
        // action runs right there.
        this.containerTopFlow = this.containerTop;

        // The toggle sits outside the visibility check so that the panel can be opened again after
        // it is hidden.
        if (GUI.Button(new Rect(0, 0, 10, 10), "x"))
        {
            this.configBoxVisible = !this.configBoxVisible;
        }
        // The panel iterates the node lists that the receive thread fills, so it is drawn under
        // the lock that reply processing holds.
        lock (this)
        if (this.configBoxVisible)
        {
            GUI.Label(new Rect(containerLeft, containerTop, 400, 50),
                "RehabConnexConfiguration", this.styleTitle);
            this.containerTopFlow += 25;
            GUI.Label(new Rect(containerLeft, containerTopFlow, 400, 25), 
                "Configurate the RehabConnex (www.config-platform.example)", this.styleText);
            this.containerTopFlow += 25;

            if (this.configBoxVisible)
            {
                string title = string.Empty;
                if (GUI.Button(new Rect(containerLeft, containerTopFlow + 5, 20, 20), ">"))
                {
                    this.patchesVisible = !this.patchesVisible;
                }
                GUI.Label(new Rect(containerLeft + 20, containerTopFlow + 5, 260, 25),
                        "Patches", this.styleTextHead);
                this.containerTopFlow += 25;
                if (this.patchesVisible)
                {
                    // Clears the local patches and requests them again; the list fills in as
                    // replies arrive on the reader thread.
                    if (GUI.Button(new Rect(containerLeft, containerTopFlow, 90, 20), "Load list"))
                    {
                        this.RehabConnexRefreshPatches();
                    }
                    this.containerTopFlow += 25;

                    // Each row shows the patch's id and path, then its argument and that node's
                    // path. When the argument id is not in arrNodes yet, "not known" followed by
                    // the id is shown instead.
                    foreach (Node n in arrPatches)
                    {
                        Int32 containerFlow = 0;
                        // After a remove the loop breaks, because RehabConnexRefreshPatches has
                        // just emptied arrPatches, and continuing the foreach over a changed
                        // ArrayList would throw.
                        if (GUI.Button(new Rect(containerLeft + containerFlow, containerTopFlow, 30, 20), "x"))
                        {
                            this.RehabConnexRemoveNodeById(string.Empty + n.id);
                            this.RehabConnexRefreshPatches();
                            break;
                        }
                        containerFlow += 30;
                        string argument = n.argument;
                        string argumentPath = "not known " + argument;
                        if (!argument.Equals(string.Empty))
                        {
                            Node argNode = this.GetNodeById(argument);
                            if (argNode != null)
                            {
                                argumentPath = string.Empty + argNode.path;
                            }
                        }
                        GUI.Label(new Rect(containerLeft + containerFlow, containerTopFlow, 1200, 20),
                            "  " + n.id + " : " + n.path +
                            " --> " + n.argument + " :" + argumentPath + " ");
                        this.containerTopFlow += 25;
                    }

                    GUI.Label(new Rect(containerLeft, containerTopFlow + 5, 260, 25),
                        "Add Patches", this.styleText);
                    this.containerTopFlow += 25;
                    string tableHeader = "INPUTDEVICE" + "                               " + "> GAME DEVICE";
                    GUI.Label(new Rect(containerLeft, containerTopFlow + 5, 480, 25),
                            string.Empty + tableHeader, this.styleTextHead);
                    this.containerTopFlow += 25;

                    // Both columns start on the same row, and these two values hold that row so
                    // that each column and each of its sub-columns (devices, slotsets, slots)
                    // restarts there.
                    int devicesSlotFlowStart = this.containerTopFlow;
                    int containerDeviceBottom = this.containerTopFlow;

                    // Column 0 is the input side at x offset 0 and column 1 the game side at
                    // offset 290; within a column, devices, slotsets and slots sit 90 pixels
                    // apart. containerMaxTop starts at the cursor left by the previous column, so
                    // the lowest row of both columns wins. If column 0 ends at 400 and column 1 at
                    // 300, the cursor stays at 400.
                    for (int container = 0; container < 2; container++)
                    {
                        int containerFlow = 0;
                        int containerMaxTop = this.containerTopFlow;
                        if (container == 0)
                        {
                            containerFlow = 0;
                            this.containerTopFlow = devicesSlotFlowStart;
                        }
                        if (container == 1)
                        {
                            containerFlow = 290;
                            this.containerTopFlow = devicesSlotFlowStart;
                        }
                        string devices = string.Empty;
                        // The count shown is the last list length minus one. A reply "a,b," splits
                        // into three entries, so "[2]" appears. A clients reply also overwrites
                        // devicesAmount.
                        if (this.devicesAmount != -1)
                        {
                            devices = "[" + (this.devicesAmount - 1) + "]";
                        }
                        string title2 = string.Empty;
                        // An asterisk in the header means no device is selected in this column.
                        if (selectDeviceNode[container] == null)
                        {
                            title2 = "*";
                        }
                        // Clicking the header clears the whole selection chain of this column and
                        // asks for the device list again. Known devices stay in arrDevices because
                        // AddDevice ignores ids it already has.
                        if (GUI.Button(new Rect(containerLeft + containerFlow, this.containerTopFlow, 90, 20),
                            string.Empty + "----devices" + title2 + "-" + devices + "---"))
                        {
                            this.workSetting = container;
                            this.selectDeviceNode[container] = null;
                            this.selectSlotsetNode[container] = null;
                            this.selectSlotNode[container] = null;
                            this.SendConfigMessageConnex("get", "devices", string.Empty);
                        }
                        this.containerTopFlow += 25;
                        // With no selection every device is listed; once one is chosen, only that
                        // device is shown and its label ends in an asterisk. Labels use the name
                        // once a get.name reply has set one, otherwise the id.
                        foreach (Node n in arrDevices)
                        {
                            bool show = false;
                            if (this.selectDeviceNode[container] == null)
                            {
                                show = true;
                            }
                            else if (((Node)this.selectDeviceNode[container]).id.Equals(string.Empty + n.id))
                            {
                                show = true;
                            }
                            if (show)
                            {
                                string checkerId = string.Empty + n.id;
                                if (!n.name.Equals(string.Empty))
                                {
                                    checkerId = string.Empty + n.name;
                                }
                                if (this.selectDeviceNode[container] != null)
                                {
                                    checkerId += "*";
                                }
                                if (GUI.Button(new Rect(containerLeft + containerFlow, 
                                    this.containerTopFlow, 90, 20),
                                    checkerId))
                                {
                                    // Selecting a device sends no request; the slotsets header
                                    // below does that. workSetting still follows the column,
                                    // because replies use it to pick which selection receives
                                    // children.
                                    this.workSetting = container;
                                    this.selectDeviceNode[container] =
                                        this.GetNodeById(string.Empty + n.id);
                                }
                                this.containerTopFlow += 25;
                                if (this.containerTopFlow > containerMaxTop)
                                {
                                    containerMaxTop = this.containerTopFlow;
                                }
                            }
                        }
                        containerFlow += 90;

                        // Slotsets are shown only once a device is selected. The header sends
                        // get.objects for "<deviceId>.slotsets", for example "12.slotsets", and
                        // keeps the job id so the reply is recognised as a slotset list.
                        if (this.selectDeviceNode[container] != null)
                        {
                            this.containerTopFlow = containerDeviceBottom;
                            title2 = string.Empty;
                            if (selectSlotsetNode[container] == null)
                            {
                                title2 = "*";
                            }
                            if (GUI.Button(new Rect(containerLeft + containerFlow, this.containerTopFlow, 90, 20),
                            string.Empty + "----slotsets" + title2 + "----"))
                            {
                                this.workSetting = container;
                                this.slotsetsJobId = this.SendConfigMessageConnex("get.objects",
                                    string.Empty + ((Node)selectDeviceNode[container]).id + ".slotsets", string.Empty);
                                selectSlotsetNode[container] = null;
                                selectSlotNode[container] = null;
                            }
                            this.containerTopFlow += 25;
                            if (this.containerTopFlow > containerMaxTop)
                            {
                                containerMaxTop = this.containerTopFlow;
                            }

                            // The selected slotset is resolved again from arrNodes by id and used
                            // below as the filter. A click on a slotset button in this pass
                            // replaces it.
                            Node slotset = null;
                            if (selectSlotsetNode[container] != null)
                            {
                                slotset = GetNodeById(((Node)selectSlotsetNode[container]).id);

                            }
                            // The children of the selected device are filled by the get.objects
                            // reply matched against slotsetsJobId.
                            foreach (Node n in ((Node)this.selectDeviceNode[container]).children)
                            {
                                bool show = false;
                                if (selectSlotsetNode[container] == null)
                                {
                                    show = true;
                                }
                                else if (slotset.id.Equals(string.Empty + n.id))
                                {
                                    show = true;
                                }
                                if (show)
                                {
                                    string checkerId = string.Empty + n.id;
                                    if (!n.name.Equals(string.Empty))
                                    {
                                        checkerId = string.Empty + n.name;
                                    }
                                    if (this.selectSlotsetNode[container] != null)
                                    {
                                        checkerId += "*";
                                    }
                                    if (GUI.Button(new Rect(containerLeft + containerFlow,
                                        this.containerTopFlow, 90, 20),
                                        checkerId))
                                    {
                                        this.workSetting = container;
                                        // Clicking a slotset requests its slots with path
                                        // "<slotsetId>.slots" and selects it. The slot list fills
                                        // in when the reply matching slotsJobId arrives.
                                        this.slotsJobId = this.SendConfigMessageConnex("get.objects", string.Empty + n.id + ".slots", string.Empty);
                                        this.selectSlotsetNode[container] =
                                            this.GetNodeById(n.id);
                                        slotset = (Node)this.selectSlotsetNode[container];
                                    }
                                    this.containerTopFlow += 25;
                                }
                                if (this.containerTopFlow > containerMaxTop)
                                {
                                    containerMaxTop = this.containerTopFlow;
                                }
                            }
                            containerFlow += 90;
                        }

                        if (this.selectSlotsetNode[container] != null)
                        {
                            this.containerTopFlow = containerDeviceBottom;
                            title2 = string.Empty;
                            if (selectSlotNode[container] == null)
                            {
                                 title2 = "*";
                            }
                            // This header only clears the slot choice. Unlike the other headers it
                            // sends no request, so the slot list is not reloaded.
                            if (GUI.Button(new Rect(containerLeft + containerFlow, this.containerTopFlow, 90, 20),
                                string.Empty + "----slots" + title2 + "----"))
                            {
                                this.workSetting = container;
                                this.selectSlotNode[container] = null;
                            }
                            this.containerTopFlow += 25;
                            if (this.containerTopFlow > containerMaxTop)
                            {
                                containerMaxTop = this.containerTopFlow;
                            }

                            foreach (Node n in ((Node)this.selectSlotsetNode[container]).children)
                            {
                                bool show = false;
                                if (this.selectSlotNode[container] == null)
                                {
                                    show = true;
                                }
                                else if (((Node)this.selectSlotNode[container]).id.Equals(string.Empty + n.id))
                                {
                                    show = true;
                                }
                                if (show)
                                {
                                    string checkerId = string.Empty + n.id;
                                    if (!n.name.Equals(string.Empty))
                                    {
                                        checkerId = string.Empty + n.name;
                                    }
                                    if (this.selectSlotNode[container] != null)
                                    {
                                        checkerId += "*";
                                    }
                                    if (GUI.Button(new Rect(containerLeft + containerFlow,
                                        this.containerTopFlow, 90, 20),
                                        checkerId))
                                    {
                                        // The slot node is stored directly rather than looked up
                                        // by id; the two chosen slots become the ends of the add
                                        // patch command.
                                        this.workSetting = container;
                                        this.selectSlotNode[container] =
                                            n;
                                    }
                                    this.containerTopFlow += 25;
                                }
                                if (this.containerTopFlow > containerMaxTop)
                                {
                                    containerMaxTop = this.containerTopFlow;
                                }
                            }
                        }
                        if (this.containerTopFlow > containerMaxTop)
                        {
                            containerMaxTop = this.containerTopFlow;
                        }
                        // The cursor moves to the bottom of the tallest sub-column, so the next
                        // column or section does not overlap it.
                        this.containerTopFlow = containerMaxTop;
                        containerFlow = 0;
                    }
                    // "add patch" appears only when both columns have a slot selected. It sends
                    // "patch slot0 slot1" with the input side first, then reloads the patch list.
                    if ((selectSlotNode[0] != null) && (selectSlotNode[1] != null))
                    {
                        this.containerTopFlow += 12;
                        if (GUI.Button(new Rect(containerLeft, this.containerTopFlow, 90, 20), "add patch"))
                        {
                            this.RehabConnexAddPatch(
                                ((Node)selectSlotNode[0]).id,
                                ((Node)selectSlotNode[1]).id);
                            this.RehabConnexRefreshPatches();
                        }
                        this.containerTopFlow += 25;
                    }
                }
                this.containerTopFlow += 25;
                title = ">";
                if (!this.showDevicesDebug)
                {
                    title = "...";
                }
                if (GUI.Button(new Rect(containerLeft, containerTopFlow, 20, 20), title))
                {
                    this.showDevicesDebug = !this.showDevicesDebug;
                }
                GUI.Label(new Rect(containerLeft + 23, containerTopFlow + 5, 260, 25),
                    "Clients", this.styleTextHead);
                this.containerTopFlow += 25;
                if (this.showDevicesDebug)
                {
                    if (GUI.Button(new Rect(containerLeft, containerTopFlow, 140, 20), "Load List"))
                    {
                        this.SendConfigMessageConnex("get", "clients", string.Empty);
                    }
                    this.containerTopFlow += 25;
                    // Client rows show the id, or "name:argument" once a name is known; the
                    // argument comes from the get.argument reply requested through
                    // RehabConnexCompleteInternalAttributeById.
                    foreach (Node n in arrClients)
                    {
                        string showDevice = string.Empty + n.id;
                        if (!n.name.Equals(string.Empty))
                        {
                            showDevice = string.Empty + n.name + ":" + n.argument;
                        }
                        // Removing sends the command and drops the client from arrClients at once,
                        // while the node stays in arrNodes. The loop breaks because the list has
                        // just changed.
                        if (GUI.Button(new Rect(containerLeft, containerTopFlow, 20, 20), "x"))
                        {
                            this.SendConfigMessageConnex("remove", string.Empty + n.id, string.Empty);
                            this.arrClients.Remove(n);
                            break;
                        }
                        GUI.Label(new Rect(containerLeft + 25, containerTopFlow, 200, 20),
                            string.Empty + showDevice);
                        this.containerTopFlow += 25;
                    }
                }

                #region STRUCTURE

                title = ">";
                if (!this.showStructureDebug)
                {
                    title = "...";
                }
                if (GUI.Button(new Rect(containerLeft, containerTopFlow, 20, 20), title))
                {
                    this.showStructureDebug = !this.showStructureDebug;
                }
                GUI.Label(new Rect(containerLeft + 23, containerTopFlow + 5, 260, 25),
                    "Structure", this.styleTextHead);
                this.containerTopFlow += 25;
                if (this.showStructureDebug)
                {
                    if (GUI.Button(new Rect(containerLeft, containerTopFlow, 140, 20), "LoadStructure"))
                    {
                        // The job id is kept so that ProcessDataReceived can copy the reply's
                        // argument into structureDebug.
                        this.structureWaitJobId = this.SendConfigMessageConnex("get", "structure", string.Empty);
                    }
                    this.containerTopFlow += 25;
                    Int32 height = 350;
                    // This check trims consoleText, not the structure text, to the console's 600 characters.
                    if (this.consoleText.Length > 600)
                    {
                        this.consoleText = this.consoleText.Substring(0, 600);
                    }
                    // The text area shows structureDebug and stores any edit back into it; a later
                    // structure reply overwrites those edits.
                    this.structureDebug = GUI.TextArea(new Rect(containerLeft, this.containerTopFlow, 600, height), this.structureDebug, this.styleText);
                    this.containerTopFlow += height;
                }

                #endregion
                #region CONSOLECOMMANDS

                title = ">";
                if (!this.showConsoleCommand)
                {
                    title = "...";
                }
                if (GUI.Button(new Rect(containerLeft, containerTopFlow, 20, 20), title))
                {
                    this.showConsoleCommand = !this.showConsoleCommand;
                }
                GUI.Label(new Rect(containerLeft + 23, containerTopFlow, 400, 25),
                    "ConsoleCommand", this.styleTextHead);
                this.containerTopFlow += 25;
                if (this.showConsoleCommand)
                {
                    this.consoleSendCmd = GUI.TextField(new Rect(containerLeft, this.containerTopFlow, 70, 20), string.Empty + this.consoleSendCmd);
                    this.consoleSendCounterString = GUI.TextField(new Rect(containerLeft + 70, this.containerTopFlow, 40, 20), string.Empty + this.consoleSendCounterString);
                    this.consoleSendPath = GUI.TextField(new Rect(containerLeft + 70 + 40, this.containerTopFlow, 150, 20), string.Empty + this.consoleSendPath);
                    this.consoleSendArgument = GUI.TextField(new Rect(containerLeft + 70 + 40 + 150, this.containerTopFlow, 120, 20), string.Empty + this.consoleSendArgument);
                    // The fields are sent as typed through SendConfigMessageConnex, which encodes
                    // spaces and newlines in the argument only. A space typed into the command or
                    // path field splits that field in the sent line.
                    if (GUI.Button(new Rect(containerLeft + 70 + 40 + 150 + 120, this.containerTopFlow, 50, 20), "send"))
                    {
                        this.SendConfigMessageConnex(string.Empty + this.consoleSendCmd, string.Empty + this.consoleSendPath, string.Empty + this.consoleSendArgument);
                    }
                    this.containerTopFlow += 25;
                }

                #endregion
                #region CONSOLE

                title = ">";
                if (!this.showConsole)
                {
                    title = "...";
                }
                if (GUI.Button(new Rect(containerLeft, containerTopFlow, 20, 20), title))
                {
                    this.showConsole = !this.showConsole;
                }
                GUI.Label(new Rect(containerLeft + 23, containerTopFlow + 5, 260, 25),
                    "Console", this.styleTextHead);
                this.containerTopFlow += 20;
                if (this.showConsole)
                {
                    Int32 height = 200;
                    // Trimming keeps the first 600 characters, which are the newest entries
                    // because new text is prepended.
                    if (this.consoleText.Length > 600)
                    {
                        this.consoleText = this.consoleText.Substring(0, 600);
                    }
                    // The console is editable, and any edit is stored back into consoleText.
                    this.consoleText = GUI.TextArea(new Rect(containerLeft, this.containerTopFlow, 600, height), this.consoleText, this.styleText);
                    this.containerTopFlow += height;
                }

                #endregion
            }
        }
    }

    public void ReceiveData()
    {
        // Runs on its own thread until the connection ends. Each read is decoded as ASCII, so any
        // byte outside that range becomes "?", and the text is appended to stringBuffer;
        // ProcessDataReceived then consumes every complete line.
        Debug.Log("ReceiveData.Start");
        while (true)
        {
            try
            {
                // Read blocks this background thread until data arrives. The node lists and
                // consoleText are also used by OnGUI on the main thread. Replies are processed
                // under a lock that OnGUI holds while it draws the panel and sends, so a quick
                // reply cannot be matched before its job id is stored.
                Int32 bytesRead = networkStream.Read(bytes, 0, bytes.Length);
                if (bytesRead > 0)
                {
                    // The text passes through sb onto stringBuffer, and sb is emptied at once, so
                    // between reads the text is held only in stringBuffer.
                    sb.Append(System.Text.Encoding.ASCII.GetString(bytes, 0, bytesRead));
                    stringBuffer += sb.ToString();
                    sb.Length = 0;
                    ProcessDataReceived();
                }
                else
                {
                    // A zero-byte read means the peer closed the stream. Any complete lines
                    // already buffered are drained, and the thread ends.
                    ProcessDataReceived();
                    return;
                }
            }
            catch (IOException e)
            {
                // An IOException ends the thread after the buffered complete lines are processed.
                System.Console.WriteLine("IOException.an error" + e);
                ProcessDataReceived();
                return;
            }
            catch (SocketException)
            {
                // A SocketException closes the stream and the client and ends the thread without
                // draining the buffer.
                networkStream.Close();
                tcpClient.Close();
                System.Console.WriteLine("IOException.Conection is broken!");
                return;
            }
            // After each processed read the thread pauses 20 ms; data arriving in the meantime
            // waits in the socket until the next Read.
            Thread.Sleep(20);
        }
    }

    void OnApplicationQuit()
    {
        if (this.thrInputConfigServiceClient != null)
        {
            // The receive thread blocks in Read for as long as the connection lasts, so it has to
            // be aborted on quit, otherwise it would keep the process alive.
            this.thrInputConfigServiceClient.Abort();
            Debug.Log(this.thrInputConfigServiceClient.IsAlive);
        }
        else
        {
            Debug.Log("thrInputConfigServiceClient is null");
        }
        // Closing the client closes its stream, which swSender writes to, and the socket.
        this.tcpClient.Close();
    }

        /// <summary>
        /// the magic part:
        /// mapping of incomming events to the right function
        /// get command object
        ///     with:
        ///     command (command answer)
        ///     externalJobId (jobidReference to get data from sent command)
        ///     path (path to get the answer for)
        ///     argument (the answer)
        /// reply command occures always after a command
        /// 
        /// </summary>
    public void ProcessDataReceived()
    {
        string data = string.Empty;
        int lineEnd = -1;
        // The lock spans the whole loop, and the return on a buffer without a newline leaves it
        // too. SendConfigMessageConnex can be called from inside, because lock(this) can be
        // entered again by the same thread.
        lock (this)
        do
        {
            // Example: with stringBuffer "reply job2 clients 3,4\nrepl", the first line gives
            // command reply, job id job2, path clients and argument "3,4", and "repl" stays for
            // the next call. A trailing "\r" before the newline would remain in the last field.
            lineEnd = stringBuffer.IndexOf("\n");
            if (lineEnd != -1)
            {
                data = stringBuffer.Substring(0, lineEnd);
                stringBuffer = stringBuffer.Substring(lineEnd + 1);
                System.Console.WriteLine("INPUT: " + data);
                // Fields are split on single spaces, which is why senders encode spaces in the
                // argument as "+". Lines with fewer than three fields are consumed and dropped
                // without any action.
                string[] args = data.Split(' ');
                if (args.Length > 2)
                {
                    string command = args[0];
                    string externalJobId = args[1];
                    string path = string.Empty;
                    string argument = string.Empty;
                    string appendix = string.Empty;
                    if (args.Length > 2)
                    {
                        // Path, argument and the optional fifth field are decoded, turning "+"
                        // back into spaces and "%13" back into newlines. Fields beyond the fifth
                        // are ignored.
                        path = this.convertConfigMessageConnexToString(args[2]);
                    }
                    if (args.Length > 3)
                    {
                        argument = this.convertConfigMessageConnexToString(args[3]);
                    }
                    if (args.Length > 4)
                    {
                        appendix = this.convertConfigMessageConnexToString(args[4]);
                    }
                    ConfigMessageConnex cfm = new ConfigMessageConnex();
                    cfm.externalId = externalJobId;
                    cfm.command = command;
                    cfm.path = path;
                    cfm.argument = argument;
                    cfm.appendix = appendix;
                    print("1. ProcessDataReceived(" + command + "," + externalJobId + "," + path + "," + argument + ")");
                    // The reply's second field is matched against the job ids of sent messages;
                    // when none matches, a fresh ConfigMessageConnex takes the place of the
                    // original command.
                    ConfigMessageConnex cfmCommand = this.GetConfigMessageConnexByJobId(externalJobId);
                    if (cfmCommand == null)
                    {
                        print("could not find origin-configmessage in own system!");
                        cfmCommand = new ConfigMessageConnex();
                    }
                    print("1.1 > Job in History: (" + cfmCommand.command + "," + cfmCommand.externalId + "," + cfmCommand.path + "," + cfmCommand.argument + ")");
                    // Every parsed line is prepended to the console log before it is handled,
                    // replies and other lines alike.
                    this.consoleText = string.Empty + "> " + data + string.Empty + this.consoleText;
                    if ((command.Equals("reply")))
                    {
                        print("---->REPLY");
                        // Structure text is caught here by job id alone; the general reply
                        // handling has no branch for the structure path.
                        if (externalJobId.Equals(string.Empty + this.structureWaitJobId))
                        {
                            this.structureDebug = argument;
                        }
                        this.ProcessDataReceivedReply(cfmCommand, cfm);
                    }
                    else
                    {
                        // Lines that are not replies go to ProcessDataReceivedCommand.
                        this.ProcessDataReceivedCommand(cfmCommand);
                    }
                }
            }
            else
            {
                return;
            }
        } while (lineEnd != -1);
    }

    /// <summary>
    /// List for typical discussions
    /// --converted from digested stringBuffer within
    ///  ProcessDataReceived()
    /// 
    /// Here sits the cucuum that does some of the magic:
    /// what to do with really important incoming messages.
    /// cfmCommand: is the original command to find the reply for
    /// cfmReply: is of course the response
    /// </summary>
    /// <param name="cfmCommand"></param>
    /// <param name="cfmReply"></param>
    public void ProcessDataReceivedReply(ConfigMessageConnex cfmCommand, ConfigMessageConnex cfmReply)
    {
        // The branch is chosen by the command and path of the original request; of the reply, only
        // its argument and job id are used. List replies add nodes and send follow-up requests
        // whose replies come back through here to fill in names, paths, arguments and types.
        print("2a. ProcessDataReceivedReply()");
        if (cfmCommand.command.Equals("get"))
        {
            if (cfmCommand.path.Equals("clients"))
            {
                string clientsStringList = cfmReply.argument;
                print(">>>>>>>>>>>>" + clientsStringList);
                // The list is comma-separated, and empty entries are skipped. All clients are
                // added before any detail request is sent, so each later reply finds its node. For
                // "3,5" two clients are added and ten requests go out, five per client.
                string[] clients = clientsStringList.Split(',');
                this.devicesAmount = clients.Length;
                for (Int32 i = 0; i < clients.Length; i++)
                {
                    if (!clients[i].Equals(string.Empty))
                    {
                        AddClient(clients[i]);
                    }
                }
                for (Int32 i = 0; i < clients.Length; i++)
                {
                    if (!clients[i].Equals(string.Empty))
                    {
                        this.RehabConnexCompleteInternalAttributeById(clients[i]);
                    }
                }
            }
            if (cfmCommand.path.Equals("devices"))
            {
                string devicesStringList = cfmReply.argument;
                print(">>>>>>>>>>>>" + devicesStringList);
                // Devices get only a name lookup, not the full set of attribute requests that
                // clients get.
                string[] devices = devicesStringList.Split(',');
                this.devicesAmount = devices.Length;
                for (Int32 i = 0; i < devices.Length; i++)
                {
                    if (!devices[i].Equals(string.Empty))
                    {
                        AddDevice(devices[i]);
                    }
                }
                for (Int32 i = 0; i < devices.Length; i++)
                {
                    if (!devices[i].Equals(string.Empty))
                    {
                        this.RehabConnexGetNodeNameById(devices[i]);
                    }
                }
            }
            if (cfmCommand.path.Equals("patches"))
            {
                string patchesStringList = cfmReply.argument;
                print(">>>>>>>>>>>>" + patchesStringList);
                // Every patch id is added first. Then, for each one, get.path is requested, and
                // RehabConnexCompleteInternalAttributeById sends five more requests, including a
                // second get.path. AddNoteTo returns null here, because AddPatch has just stored
                // the id or rejected it as empty.
                string[] patches = patchesStringList.Split(',');
                for (int i = 0; i < patches.Length; i++)
                {
                    AddPatch(patches[i]);
                }
                for (int i = 0; i < patches.Length; i++)
                {
                    this.SendConfigMessageConnex("get.path", string.Empty + patches[i], string.Empty);
                    string nodeIdString = patches[i];
                    AddNoteTo(nodeIdString, null);
                    this.RehabConnexCompleteInternalAttributeById(nodeIdString);
                }
            }
        }
        if (cfmCommand.command.Equals("get.objects"))
        {
            print("----get.objects----" + this.slotsetsJobId);
            // Both ids are compared because get.objects serves slotsets and slots. A reply
            // matching neither id, such as one for an older request whose job id has since been
            // replaced, is ignored.
            if (cfmReply.externalId.Equals(this.slotsetsJobId))
            {
                print("-------get.objects------------" + cfmReply.argument);
                string slotsetsStringList = cfmReply.argument;
                print(">>>>>>>>>> get.objects>>" + slotsetsStringList + ":_:::" + this.slotsetsJobId);
                // Results attach to the device selected in the column named by workSetting when
                // the reply arrives; if that selection was cleared meanwhile, the list is dropped.
                if (this.selectDeviceNode[this.workSetting] != null)
                {
                    string[] slotsets = slotsetsStringList.Split(',');
                    for (Int32 i = 0; i < slotsets.Length; i++)
                    {
                        AddNoteTo(slotsets[i], (Node)this.selectDeviceNode[this.workSetting]);
                    }
                    for (Int32 i = 0; i < slotsets.Length; i++)
                    {
                        this.RehabConnexGetNodeNameById(slotsets[i]);
                    }
                }
            }
            // Slots are handled like slotsets, but they attach to the selected slotset of the
            // workSetting column.
            if (cfmReply.externalId.Equals(this.slotsJobId))
            {
                string slotsStringList = cfmReply.argument;
                if (this.selectSlotsetNode[this.workSetting] != null)
                {
                    string[] slots = this.GetArraySplit(slotsStringList);
                    for (Int32 i = 0; i < slots.Length; i++)
                    {
                        AddNoteTo(slots[i], (Node)this.selectSlotsetNode[this.workSetting]);
                    }
                    for (Int32 i = 0; i < slots.Length; i++)
                    {
                        this.RehabConnexGetNodeNameById(slots[i]);
                    }
                }
            }
        }
        if (cfmCommand.command.Equals("get.name"))
        {
            // cfmCommand.path holds the node id that was asked about, because these requests put
            // the id in the path field.
            this.UpdateDeviceName(cfmCommand.path, cfmReply.argument);
        }
        if (cfmCommand.command.Equals("get.argument"))
        {
            Node n = this.GetNodeById(cfmCommand.path);
            if (n != null)
            {
                n.argument = cfmReply.argument;
            }
        }
        if (cfmCommand.command.Equals("get.nodetype"))
        {
            Node n = this.GetNodeById(cfmCommand.path);
            if (n != null)
            {
                // The reported type replaces the "client", "device" or "patch" value set when the
                // node was added.
                n.nodeType = cfmReply.argument;
                print("+--------------+++" + cfmReply.argument);

                //dirty patch-patch work!
                if (n.nodeType.Equals("patch"))
                {
                    // For a patch, the argument holds the id shown after the arrow in the patch
                    // list; that node is added at top level and its details are requested. This
                    // uses the argument set by the get.argument reply, which
                    // RehabConnexCompleteInternalAttributeById requests just before get.nodetype.
                    print("++++++++++++++++++++++" + n.argument);
                    string nodeIdString = n.argument;
                    AddNoteTo(nodeIdString, null);
                    this.RehabConnexCompleteInternalAttributeById(nodeIdString);
                }
            }
        }
        if (cfmCommand.command.Equals("get.path"))
        {
            // Paths shown in the patch list come from here.
            Node n = this.GetNodeById(cfmCommand.path);
            if (n != null)
            {
                n.path = cfmReply.argument;
            }
        }
    }    

    public string[] GetArraySplit(string strThis)
    {
        // Same result as Split(','). "7,8" gives two entries, and an empty string gives one empty
        // entry, which AddNoteTo then rejects.
        char[] delimiterChars = { ',' };
        return strThis.Split(delimiterChars);
    }

    public bool CheckCorrectId(string possibleId)
    {
        // An id counts as valid when Convert.ToInt32 accepts it: "42" and "-3" pass, while "job1"
        // and values beyond the Int32 range fail because the conversion throws. A null string
        // converts to 0 and also passes.
        try
        {
            System.Convert.ToInt32(possibleId);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// commands can occur anytime..
    /// but here an example would be necessary as not supported external command!
    /// </summary>
    /// <param name="cfmCommand"></param>
    public void ProcessDataReceivedCommand(ConfigMessageConnex cfmCommand)
    {
        // Lines that are not replies end here; apart from the console entry made by
        // ProcessDataReceived, they change nothing.
        print("2b. ProcessDataReceivedCommand()");
    }
    
    /// <summary>
    /// SendConfigMessageConnex
    /// String-Version
    /// convenient method for sending commands to configplatform
    /// </summary>
    /// <param name="cmd"></param>
    /// <param name="cmdPath"></param>
    /// <param name="cmdArgument"></param>
    private string SendConfigMessageConnex(string cmd, string cmdPath, string cmdArgument)
    {
        // Start, OnGUI and the receive thread all send, so the job counter, the history and the
        // writer are used under one lock.
        lock (this)
        {
            // Returns the job id so that callers can recognise the reply later, as the slotsets,
            // slots and structure requests do. For example, with configConnectionId at 4,
            // SendConfigMessageConnex("get.name", "12", "") writes "get.name job5 12 " and returns
            // "job5".
            this.configConnectionId++;
            string jobId = "job" + this.configConnectionId;

            if (this.debugClass)
            {
                print("SendConfigMessageConnex() " +
                    cmd + " " + jobId + " " + cmdPath +
                    " " + this.convertToConfigMessageConnex(cmdArgument) + string.Empty);
            }

            //Buildup the normal configmessageconnex object
            ConfigMessageConnex cfmToSend = new ConfigMessageConnex();
            cfmToSend.externalId = jobId;
            cfmToSend.command = cmd;
            cfmToSend.path = cmdPath;
            cfmToSend.argument = cmdArgument;

            //add it to history, it can be helpful later on to rebuild relations
            this.arrConfigMessageSent.Add(cfmToSend);

            string sendMsg = string.Empty +
                cmd + " " +
                jobId + " " +
                cmdPath + " " +
                this.convertToConfigMessageConnex(cmdArgument) + "\n";
            // Sent lines are prepended to the console after a newline, so they sit above earlier
            // entries.
            this.consoleText = "\n" + sendMsg + string.Empty + this.consoleText;
            // Without a connection (the server was not up at Start) there is no writer, and the
            // message goes no further than the console log.
            if (this.swSender != null)
            {
                // sendMsg already ends in "\n", and WriteLine adds the writer's own line
                // terminator, so each message is followed by an empty line.
                this.swSender.WriteLine(sendMsg);
                this.swSender.Flush();
            }
            return jobId;
        }
    }

    private ConfigMessageConnex GetConfigMessageConnexByJobId(string jobid)
    {
        // Linear search from the oldest message. The counter only increases, so job ids are unique
        // within a run and the first match is the only one.
        for (int i = 0; i < this.arrConfigMessageSent.Count; i++)
        {
            ConfigMessageConnex cfm = (ConfigMessageConnex)this.arrConfigMessageSent[i];
            if (cfm.externalId.Equals(jobid))
            {
                return cfm;
            }
        }
        return null;
    }

    public ConfigMessageConnex convertStringToConfigMessageConnex(string data)
    {
        // Needs at least four space-separated fields, one more than ProcessDataReceived requires.
        // The fields are kept raw, without undoing the "+" and "%13" encoding, and anything after
        // the fourth field is ignored.
        string[] args = data.Split(' ');
        if (args.Length > 3)
        {
            ConfigMessageConnex cfm = new ConfigMessageConnex();
            cfm.command = args[0];
            cfm.externalId = args[1];
            cfm.path = args[2];
            cfm.argument = args[3];
            return cfm;
        }
        print("mal formulated command " + data);
        return null;
    }

    public string convertToConfigMessageConnex(string toconvert)
    {
        // Spaces become "+" and newlines "%13", so the argument stays one field on one line: "a
        // b\nc" becomes "a+b%13c". A "+" already in the text is left as it is and reads back as a
        // space.
        string temp = string.Empty + toconvert;
        temp = temp.Replace(" ", "+");
        temp = temp.Replace("\n", "%13");
        return temp;
    }

    public string convertConfigMessageConnexToString(string toconvert)
    {
        // Reverses the encoding on received fields: "a+b%13c" becomes "a b\nc".
        string temp = string.Empty + toconvert;
        temp = temp.Replace("+", " ");
        temp = temp.Replace("%13", "\n");
        return temp;
    }
}
