using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Threading;

using UnityEngine;

/// <summary>
/// Client of the configuration-platform server. Requests go out as "command jobId path argument"
/// lines, replies come back as "reply jobId status argument -". The receive thread only queues the
/// lines; ProcessReplies, called by InitRehabConnex on the main thread, matches each reply to its
/// request and keeps the model that GameLogic draws: the clients with their devices and slots, the
/// patches, and in slotData the slots of the configured device.
/// </summary>
public class RehabConnexClientUnity
{
	public string ip = string.Empty;
	public ArrayList arrClients = new ArrayList();
	public ArrayList arrPatches = new ArrayList();
	public Device slotData = new Device();
	
	private delegate void ReplyHandler(string replyArgument);
	
	private bool connected = false;
	private StreamWriter writer = null;
	private int jobCounter = 0;
	// GameLogic's own requests, which the debug layer lists
	private ArrayList arrConfigMessages = new ArrayList();
	// every request that has no reply yet, by job id
	private Hashtable waitingMessages = new Hashtable();
	// the library's own follow-up requests: what their reply fills in, by job id
	private Hashtable followUps = new Hashtable();
	private Queue receivedLines = new Queue();
	
	public RehabConnexClientUnity()
	{
	}
	
	public void Connect(string host, int port)
	{
		ip = host;
		try {
			TcpClient tcpClient = new TcpClient();
			tcpClient.Connect(host, port);
			writer = new StreamWriter(tcpClient.GetStream());
			connected = true;
			Thread receiver = new Thread(ReceiveLines);
			receiver.IsBackground = true;
			receiver.Start(new StreamReader(tcpClient.GetStream()));
		}
		catch(Exception e) {
			Debug.Log("RehabConnexClientUnity: no connection to "+host+":"+port+" ("+e.Message+")");
		}
	}
	
	public bool isConnected()
	{
		return connected;
	}
	
	private void ReceiveLines(object reader)
	{
		try {
			string line;
			while((line = ((StreamReader)reader).ReadLine()) != null){
				lock(receivedLines){
					receivedLines.Enqueue(line);
				}
			}
		}
		catch(IOException) {
		}
		connected = false;
	}
	
	/// <summary>
	/// Sends at once and returns the message; its reply fields fill in when ProcessReplies has the
	/// reply. When not connected, the message is answered "error" at once.
	/// </summary>
	public ConfigMessage SendConfigMessageAndWaitForReply(string command, string path, string argument)
	{
		ConfigMessage cm = Send(command, path, argument, null);
		arrConfigMessages.Add(cm);
		return cm;
	}
	
	public ArrayList GetConfigMessagesWaiting()
	{
		return arrConfigMessages;
	}
	
	private void Ask(string command, string path, ReplyHandler handler)
	{
		Send(command, path, string.Empty, handler);
	}
	
	private ConfigMessage Send(string command, string path, string argument, ReplyHandler handler)
	{
		jobCounter++;
		ConfigMessage cm = new ConfigMessage();
		cm.externalId = string.Empty+jobCounter;
		cm.command = command;
		cm.path = path;
		cm.argument = argument;
		if(connected){
			try {
				// The argument is one field on one line: spaces go as "+", newlines as "%13".
				writer.Write(command+" "+cm.externalId+" "+path+" "+argument.Replace(" ","+").Replace("\n","%13")+"\n");
				writer.Flush();
				cm.status = "sent";
				waitingMessages[cm.externalId] = cm;
				if(handler != null){
					followUps[cm.externalId] = handler;
				}
				return cm;
			}
			catch(IOException) {
				connected = false;
			}
		}
		cm.status = "not connected";
		cm.replyStatus = "error";
		return cm;
	}
	
	/// <summary>
	/// Applies every reply that has arrived; InitRehabConnex calls it on the main thread each frame.
	/// </summary>
	public void ProcessReplies()
	{
		while(true){
			string line;
			lock(receivedLines){
				if(receivedLines.Count == 0){
					return;
				}
				line = (string)receivedLines.Dequeue();
			}
			ProcessReply(line);
		}
	}
	
	private void ProcessReply(string line)
	{
		// Blank lines between messages have fewer than three fields and are skipped.
		string[] parts = line.Split(new char[] { ' ' });
		if(parts.Length < 3 || !parts[0].Equals("reply")){
			return;
		}
		ConfigMessage cm = (ConfigMessage)waitingMessages[parts[1]];
		if(cm == null){
			Debug.Log("RehabConnexClientUnity: reply for unknown job "+parts[1]);
			return;
		}
		waitingMessages.Remove(cm.externalId);
		cm.status = "replied";
		cm.replyStatus = parts[2];
		if(parts.Length > 3){
			cm.replyArgument = parts[3].Replace("+"," ").Replace("%13","\n");
		}
		ReplyHandler handler = (ReplyHandler)followUps[cm.externalId];
		followUps.Remove(cm.externalId);
		if(handler == null){
			ApplyPolledValue(cm);
		}
		else if(cm.replyStatus.Equals("ok")){
			handler(cm.replyArgument);
		}
	}
	
	/// <summary>
	/// GameLogic's polls: "get slotId" gives value and dataValue, "get slotId.relayslot" the relayslot
	/// and "get" of GetSlotPathAbsolute() the relayslot's value.
	/// </summary>
	private void ApplyPolledValue(ConfigMessage cm)
	{
		if(!cm.command.Equals("get")){
			return;
		}
		bool ok = cm.replyStatus.Equals("ok");
		foreach(Slot sl in slotData.getSlotArray()){
			if(cm.path.Equals(sl.id)){
				sl.status = cm.replyStatus;
				if(ok){
					sl.value = cm.replyArgument;
					sl.dataValue = cm.replyArgument;
				}
			}
			if(ok && cm.path.Equals(sl.id+".relayslot")){
				sl.relayslot = cm.replyArgument;
			}
			if(ok && !sl.relayslot.Equals(string.Empty) && cm.path.Equals(sl.GetSlotPathAbsolute())){
				sl.relayslotValue = cm.replyArgument;
			}
		}
	}
	
	/// <summary>
	/// Id lists end each id with a comma ("4,7,"), so the last comma is cut before splitting. An
	/// empty list must not be handed in.
	/// </summary>
	public string[] splitIds(string ids)
	{
		return ids.Substring(0, ids.Length-1).Split(new char[] { ',' });
	}
	
	public void resetClients()
	{
		arrClients = new ArrayList();
	}
	
	/// <summary>
	/// Drops the slots of the configured device.
	/// </summary>
	public void ResetData()
	{
		slotData = new Device();
	}
	
	public ArrayList GetSystemSlots()
	{
		return slotData.getSlotArray();
	}
	
	/// <summary>
	/// Keeps a client and asks for its name, category and devices; each device then for its name
	/// and normalized slots.
	/// </summary>
	public void AddClient(string clientId)
	{
		Client c = new Client();
		c.id = clientId;
		arrClients.Add(c);
		Ask("get.name", clientId, delegate(string reply) { c.name = reply; });
		Ask("get", clientId+".category", delegate(string reply) { c.category = reply; });
		Ask("get.objects", clientId+".devices", delegate(string reply) { AddDevices(c, reply); });
	}
	
	private void AddDevices(Client c, string deviceIds)
	{
		if(deviceIds.Equals(string.Empty)){
			return;
		}
		foreach(string deviceId in splitIds(deviceIds)){
			c.AddDevice(deviceId);
			Device d = (Device)c.arrDevices[c.arrDevices.Count-1];
			Ask("get.name", deviceId, delegate(string reply) { d.name = reply; });
			Ask("get.objects", deviceId+".slotsets.normalized.slots", delegate(string reply) { AddSlots(d, reply); });
		}
	}
	
	private void AddSlots(Device d, string slotIds)
	{
		if(slotIds.Equals(string.Empty)){
			return;
		}
		foreach(string slotId in splitIds(slotIds)){
			d.AddSlot(slotId);
			AskSlot((Slot)d.arrSlots[d.arrSlots.Count-1]);
		}
	}
	
	/// <summary>
	/// What the connect picker draws of a slot: name, path, label and slottype.
	/// </summary>
	private void AskSlot(Slot sl)
	{
		Ask("get.name", sl.id, delegate(string reply) { sl.name = reply; });
		Ask("get.path", sl.id, delegate(string reply) { sl.path = reply; });
		Ask("get", sl.id+".label", delegate(string reply) { sl.label = reply; });
		Ask("get", sl.id+".slottype", delegate(string reply) { sl.slotType = reply; });
	}
	
	/// <summary>
	/// Keeps a slot of the configured device and asks for its name, path and attributes; its value
	/// and relayslot come with GameLogic's polls. An empty id is skipped.
	/// </summary>
	public void AddSlotById(string slotId)
	{
		if(slotId.Equals(string.Empty)){
			return;
		}
		slotData.AddSlot(slotId);
		Slot sl = (Slot)slotData.arrSlots[slotData.arrSlots.Count-1];
		AskSlot(sl);
		Ask("get", slotId+".function", delegate(string reply) { sl.function = reply; });
		Ask("get", slotId+".clearname", delegate(string reply) { sl.clearName = reply; });
		Ask("get", slotId+".slotabstract", delegate(string reply) { sl.slotAbstract = reply; });
		Ask("get", slotId+".configgui", delegate(string reply) { sl.configgui = reply; });
		Ask("get", slotId+".configvalues", delegate(string reply) { sl.configvalues = reply; });
		Ask("get", slotId+".configvalueslabels", delegate(string reply) { sl.configvalueslabels = reply; });
		Ask("get", slotId+".owner", delegate(string reply) { sl.owner = reply; });
	}
	
	/// <summary>
	/// Keeps a patch and fills both ends: "from" is the slot that the patch node stands below (its
	/// path less the last part), "to" is the node whose id is the patch's argument.
	/// </summary>
	public void AddPatch(string patchId)
	{
		Patch pa = new Patch();
		pa.id = patchId;
		arrPatches.Add(pa);
		Ask("get.path", patchId, delegate(string path) {
			pa.fromPath = path.Substring(0, path.LastIndexOf('.'));
			Ask("get.id", pa.fromPath, delegate(string reply) { pa.fromId = reply; });
			Ask("get.name", pa.fromPath, delegate(string reply) { pa.fromName = reply; });
			Ask("get", pa.fromPath+".label", delegate(string reply) { pa.fromLabel = reply; });
		});
		Ask("get.argument", patchId, delegate(string toId) {
			pa.toId = toId;
			Ask("get.path", toId, delegate(string reply) { pa.toPath = reply; });
			Ask("get.name", toId, delegate(string reply) { pa.toName = reply; });
			Ask("get", toId+".label", delegate(string reply) { pa.toLabel = reply; });
		});
	}
}
