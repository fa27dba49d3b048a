/*
 * Runs a Unity screen for remote configuration and patching of a chosen client and device. Start
 * reads the target names from configremote.txt and connects through the InitRehabConnex component
 * on the scene object named RehabConnexGameClient. Each ConfigMessage field is a pending request:
 * Update checks its replyStatus on later frames, and a null field makes Update send the request
 * again. In each frame, Update refreshes the client and patch lists, looks up the device id, loads
 * the device's slots and polls their values on a timer. OnGUI draws the controls that change the
 * target names and send set, patch and remove messages.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml.Serialization;

using UnityEngine;

public class GameLogic : MonoBehaviour
{
	private GameObject rehabConnexGameClient;
	private InitRehabConnex rehabConnexGameClientClass;
	/// <summary>
	/// Replaced in ConnectToServer by the instance that InitRehabConnex returns, so the object
	/// created in Start is not the one used afterwards.
	/// </summary>
	private  RehabConnexClientUnity rehabConnexClient;
	
	//[RehabConnex]
	//State
	private bool prefOverviewDisplay = true;
	/// <summary>
	/// Seconds between value polls, also the retry delay for a failed device search; the overview
	/// refresh uses four times this (8 s by default).
	/// </summary>
	private float reloadTimeForValues = 2.0f;
	
	/// <summary>
	/// Rebuilt in Start from the search names; the title button shows this text.
	/// </summary>
	private string softwareName = "[REMOTE CONFIG & PATCHING]";
	/// <summary>
	/// Copies of the names read in Start; the title button restores them.
	/// </summary>
	private string searchDefaultClientName = "";
	private string searchDefaultDeviceName = "";
	/// <summary>
	/// Current target client and device; device selection, patch navigation and the config file
	/// change them, and request paths are built from them.
	/// </summary>
	private string searchClientName = "services";
	private string searchDeviceName = "services";
	/// <summary>
	/// Id returned by the get.id reply; it stays "-1" until a device search succeeds.
	/// </summary>
	private string softwareId = "-1";
	private string state = "";
	private string stateSub = "";
	/// <summary>
	/// Pending reply listing the ids of server.clients; null means a new overview request is due.
	/// </summary>
	private ConfigMessage searchSoftwareOverview = null;
	/// <summary>
	/// Set when the get.id reply is "ok"; while false, OnGUI shows the retry button instead of the
	/// slot list.
	/// </summary>
	private bool searchSoftwareFound = false;
	private bool searchSoftwareFoundAndInit = false;
	/// <summary>
	/// Pending get.id request for the current client/device path.
	/// </summary>
	private ConfigMessage searchSoftwareMessage = null;
	/// <summary>
	/// Pending reply listing the patch ids.
	/// </summary>
	private ConfigMessage searchPatchesOverview = null;
	/// <summary>
	/// Time of the last releaseSearchProcess; an errored search is retried only after
	/// reloadTimeForValues seconds past this.
	/// </summary>
	private float waitingTimer = 0;
	
	//  UI interaction
	private bool debugLayer = false;
	/// <summary>
	/// Edited in the debug overlay; ConnectToServer also sends these values as its first message.
	/// </summary>
	private string doJobCommand = "get";
	private string doJobPath = "this";
	private string doJobArgument = "";
	/// <summary>
	/// Shows the "debug" toggle button; debugLayer then switches the overlay.
	/// </summary>
	private bool flagDebugLayer = true;
	private bool displayConfig = false;
	private bool displayStatus = true;
	/// <summary>
	/// Styles are set from the Unity inspector and passed to every GUI call below.
	/// </summary>
	public GUIStyle displayStyle;
	public GUIStyle displayOverlayStyle;
	public GUIStyle displayTitleBigSoftwareStyle;
	public GUIStyle displayTitleBigStyle;
	public GUIStyle displayTitleStyle;
	public GUIStyle displayFieldsFilter;
	public GUIStyle displayFieldsValues;
	public GUIStyle displayFieldsButtons;
	public GUIStyle displayFieldsButtonsSelected;
	public GUIStyle displayTitleBigStyleSelect;
	/// <summary>
	/// When true, the slot list hides every slot whose function is not "config".
	/// </summary>
	private bool showConfigOnly = false;
	/// <summary>
	/// When true, slot ids are appended to names, and every slot gets an edit field and a CONNECT
	/// button ("*" mode).
	/// </summary>
	private bool showConfigSlotOverview = false;
	private bool showSelectionSoftware = false;
	//show who to connect to
	private string showConnectSlotId = "";
	private string showConnectDeviceId = "";
	/// <summary>
	/// Slot type of the open slot, captured when a device is picked in the connect panel.
	/// </summary>
	private string strConnectionType = "";
	/// <summary>
	/// Device picked in the connect panel, compared by reference; it is cleared whenever a CONNECT
	/// button is pressed.
	/// </summary>
	private Device connectToThisDevice = null;
	public GUIStyle displayConnectionButtonsSelect;
	
	
	//  Timing & Flow control
	private float nextGetValueTime = 0;
	private float nextSearchOverviewTime = 0;
	
	//  Config
	private ConfigMessage configSlotMessage = null;
	/// <summary>
	/// Stops updateSearchSlots from adding the same slots again on later frames.
	/// </summary>
	private bool slotsFoundOk = false;
	
	
	public GameLogic()
	{
	}
	/// <summary>
	/// Reads "key value" lines from configremote.txt in the working directory, where keys client
	/// and device set the search names. For example, the line "device pad" sets searchDeviceName to
	/// "pad".
	/// </summary>
	private void Start()
	{
		print("GameLogic.Start()");
		
		string fileName = "configremote.txt";
		if(File.Exists(fileName)) {
			
			StreamReader file = File.OpenText(fileName);
			while(!file.EndOfStream){
				string line = file.ReadLine();
				
				// The length test skips empty lines before Substring, and a "#" as the first
				// character marks a comment line.
				if(line.Length > 0){
					if(line.Substring(0,1).Equals("#")){
						continue;
					}
					
					// The split is on each single space, so "client  x" gives an empty second
					// token and sets the name to "". Tokens after the second are ignored.
					string[] twoParts = line.Split(new char[] { ' ' });
					if(twoParts.Length > 1)
					{
						string key = twoParts[0];
						string val = twoParts[1];
						if(key.Equals("client"))
						{
							searchClientName = val;
						}
						if(key.Equals("device"))
						{
							searchDeviceName = val;
						}
					}
				}
			}
			file.Close();
		}
		else {
			Debug.Log("Could not load config.txt. Starting with default values.\n");
		}
		
		string searchDeviceNameHelper = String.Empty;
		// The device is shown only when it differs from the client. For client "a" and device "b"
		// the title is "[ CONFIGURATION/PATCHING FOR A/B ]", and for the defaults it is "... FOR
		// SERVICES ]".
		if(!searchClientName.Equals(searchDeviceName))
		{
			searchDeviceNameHelper = "/"+searchDeviceName;
		}
		softwareName = "[ CONFIGURATION/PATCHING FOR "+searchClientName.ToUpper()+searchDeviceNameHelper.ToUpper()+" ]";
		searchDefaultClientName = searchClientName;
		searchDefaultDeviceName = searchDeviceName;
		
		// Keeps the field non-null until ConnectToServer replaces it with the shared instance.
		rehabConnexClient = new RehabConnexClientUnity();
		//[RehabConnex]
		ConnectToServer();
	}
	
	
	/// <summary>
	/// ConnectToServer
	/// refers to the RehabConnex default instance
	/// </summary>
	private void ConnectToServer()
	{
		// An empty ip is passed to getRehabConnexClientUnity for the default connection.
		ConnectToServer(string.Empty);
	}
	
	/// <summary>
	/// ConnectToServer with given IP Address
	/// </summary>
	/// <param name='ip'>
	/// Ip.
	/// </param>
	private void ConnectToServer(string ip)
	{
		// Requires a scene object with this exact name carrying InitRehabConnex; GameObject.Find
		// returns null otherwise and the next line throws.
		rehabConnexGameClient = GameObject.Find("RehabConnexGameClient");
		rehabConnexGameClientClass = rehabConnexGameClient.GetComponent<InitRehabConnex>();
		rehabConnexClient = rehabConnexGameClientClass.getRehabConnexClientUnity(ip);
		// Sends the debug command fields, "get" on "this" by default, as the first request on the
		// new connection.
		rehabConnexClient.SendConfigMessageAndWaitForReply(doJobCommand, doJobPath, doJobArgument);
	}
	
	
	
	/// --- SIMPLIFIED REHABCONNEX CONNECTION HANDLING
	public void startSearchOverview()
	{
		// Clearing both replies makes the next Update call searchOverview. The patch list is
		// emptied so that it is rebuilt only from the new reply.
		this.searchSoftwareOverview = null;
		this.searchPatchesOverview = null;
		this.rehabConnexClient.arrPatches = new ArrayList();
	}

	public void searchOverview()
	{
		// Clients are reset before the request so that the reply rebuilds the list instead of
		// adding to it.
		this.rehabConnexClient.resetClients();
		this.searchSoftwareFound = false;
		this.searchSoftwareFoundAndInit = false;
		this.searchSoftwareOverview = this.rehabConnexClient.SendConfigMessageAndWaitForReply("get.objects","server.clients",string.Empty);
		this.searchPatchesOverview = this.rehabConnexClient.SendConfigMessageAndWaitForReply("get","patches","");
	}
	
	public void searchOverviewAddClients()
	{
		if(searchSoftwareOverview != null)
		{
			// Each id in the reply becomes a client entry; Update calls this only once per reply,
			// through replyUtilised.
			string[] clientIds = rehabConnexClient.splitIds(searchSoftwareOverview.replyArgument);
			foreach(string strClientId in clientIds)
			{
				rehabConnexClient.AddClient(strClientId);
			}
		}
	}
	
	public void searchOverviewPatches()
	{
		if(searchPatchesOverview != null)
		{
			// An empty reply means no patches, and the list stays empty.
			if(!searchPatchesOverview.replyArgument.Equals(string.Empty))
			{
				string[] patchIds = rehabConnexClient.splitIds(searchPatchesOverview.replyArgument);
				foreach(string strPatchId in patchIds)
				{
					rehabConnexClient.AddPatch(strPatchId);
				}
			}
		}
	}

	
	public void searchGame()
	{
		rehabConnexClient.ResetData();
		releaseSearchProcess();
		// With the default names the path is "server.clients.services.devices.services".
		searchSoftwareMessage = rehabConnexClient.SendConfigMessageAndWaitForReply("get.id","server.clients."+searchClientName+".devices."+searchDeviceName,"");
	}
	
	/// <summary>
	/// Clears the device id search, the slot search and their flags, so both run again from
	/// scratch.
	/// </summary>
	public void releaseSearchProcess()
	{
		rehabConnexClient.ResetData();
		searchSoftwareMessage = null;
		searchSoftwareFound = false;
		searchSoftwareFoundAndInit = false;
		configSlotMessage = null;
		slotsFoundOk = false;
		// Starts the retry window used by updateSearchGame.
		waitingTimer = Time.time;
	}
	
	/// <summary>
	/// Handles the get.id reply. On "error" it waits until reloadTimeForValues seconds have passed
	/// since the last search, then searches again; with the 2 s default, a search sent at 10.0 s is
	/// retried after 12.0 s. On "ok" it stores the id and requests the slot list. Any other status
	/// leaves everything waiting.
	/// </summary>
	public void updateSearchGame()
	{
		if(!searchSoftwareFound)
		{
			if(searchSoftwareMessage != null)
			{
				if(searchSoftwareMessage.replyStatus.Equals("error"))
				{
					searchSoftwareFound = false;
					if(Time.time > (waitingTimer + reloadTimeForValues)){
						searchGame();
					}
				}
				if(searchSoftwareMessage.replyStatus.Equals("ok"))
				{
					searchSoftwareFound = true;
					searchSoftwareFoundAndInit = true;
					softwareId = searchSoftwareMessage.replyArgument;
					configSlotMessage = loadSlotsForDevice(softwareId);
				}
			}
		}
	}
	
	/// <summary>
	/// Linear search through every client, device and slot; it returns the first slot whose id
	/// matches, or null.
	/// </summary>
	private Slot getSlotForId(string slotId)
	{
		ArrayList arrClients = rehabConnexClient.arrClients;
		for(int ci=0;ci<arrClients.Count; ci++)
		{
			Client c = (Client)arrClients[ci];
			for(int di=0;di<c.arrDevices.Count; di++)
			{
				
				Device d = (Device)c.arrDevices[di];
				for(int si=0;si<d.arrSlots.Count; si++)
				{
					
					Slot sl = (Slot)d.arrSlots[si];
					if(sl.id.Equals(string.Empty+slotId))
	               	{
						return sl;
	               	}
				}
				
	        }
		}
		return null;
	}
	
	public ConfigMessage loadSlotsForDevice(string deviceId)
	{
		// For device id "d" the path is "d.slotsets.normalized.slots".
		return rehabConnexClient.SendConfigMessageAndWaitForReply("get.objects",deviceId+".slotsets.normalized.slots","");
	}
	
	/// <summary>
	/// Runs once per slot reply. The comma-separated ids are each registered through AddSlotById;
	/// an empty reply still splits into one empty id.
	/// </summary>
	public void updateSearchSlots()
	{
		if(!slotsFoundOk)
		{
			if(configSlotMessage != null)
			{
				if(configSlotMessage.replyStatus.Equals("ok"))
				{
					slotsFoundOk = true;
					string[] slotIds = configSlotMessage.replyArgument.Split(new char[] { ',' });
					for(int i=0;i<slotIds.Length;i++){
						addDeviceToConfig(slotIds[i]);
					}
				}
			}
		}
	}
	
	public void clearDevicesToConfig()
	{
		if(rehabConnexClient != null){
			rehabConnexClient.ResetData();
		}
	}
	
	public void addDeviceToConfig(string slotId)
	{
		if(rehabConnexClient != null){
			rehabConnexClient.AddSlotById(slotId);
		}
	}
	
	
	/// <summary>
	/// The local value is copied from editorValue right after sending, without checking the reply
	/// status.
	/// </summary>
	public void setConfigSlotValue(Slot slotX)
	{
		//add id for the slot
		// value = editorValue
		rehabConnexClient.SendConfigMessageAndWaitForReply("set",slotX.id,string.Empty+slotX.editorValue);
		slotX.value = slotX.editorValue;
	}
	
	//[RehabConnex]
	public void SetState(string istate,string istateSub)
	{
		state = istate;
		stateSub = istateSub;
	}
	public string GetState()
	{
		return state;
	}
	public string GetStateSub()
	{
		return stateSub;
	}
	
	
	/// <summary>
	/// Perform Action Updates here
	/// </summary>
	private void Update()
	{
		//ask for overviewId
		if(searchSoftwareOverview == null){
			searchOverview();
		}
		
		// replyUtilised marks a reply as consumed, so its clients are added only once rather than
		// every frame.
		if(searchSoftwareOverview != null && searchSoftwareOverview.replyUtilised == false)
		{
			if(searchSoftwareOverview.replyStatus.Equals("ok"))
			{
				searchSoftwareOverview.replyUtilised = true;
				//server.clients has (id's) from objects in return value
				searchOverviewAddClients();
			}
		}
		
		//ask for patches
		if(searchPatchesOverview != null && searchPatchesOverview.replyUtilised == false)
		{
			if(searchPatchesOverview.replyStatus.Equals("ok"))
			{
				searchPatchesOverview.replyUtilised = true;
				searchOverviewPatches();
			}
		}
		// With the 2 s default this clears the overview every 8 s. Because the null check ran
		// earlier in this frame, the new request goes out on the next frame.
		if(Time.time > nextSearchOverviewTime){
			nextSearchOverviewTime = Time.time+(reloadTimeForValues*4);
			startSearchOverview();
		}
		
		//search for software data id
		if(searchSoftwareMessage == null){
			searchGame();
		}
		updateSearchGame();
		
		/// search slots
		updateSearchSlots();

		/// perform get-action for all slots and make polling
		if(Time.time > nextGetValueTime){
			nextGetValueTime = Time.time+reloadTimeForValues;
			
			ArrayList arrSlots = rehabConnexClient.GetSystemSlots();
			for(int si=0;si<arrSlots.Count; si++)
			{
				
				Slot sl = (Slot)arrSlots[si];
				rehabConnexClient.SendConfigMessageAndWaitForReply("get",sl.id+string.Empty,string.Empty);
				rehabConnexClient.SendConfigMessageAndWaitForReply("get",sl.id+".relayslot",string.Empty);
				
				
				// Once a slot's relayslot is non-empty, a third get requests the relayed value
				// through the slot's absolute path, with the client set to the current target.
				if(!sl.relayslot.Equals(string.Empty)){
					//we have a non-empty relayslot path: request the value of the relayslot
					sl.relayslotClientId = "server.clients."+searchClientName;
					rehabConnexClient.SendConfigMessageAndWaitForReply("get",sl.GetSlotPathAbsolute(),string.Empty);
				}
			}
		}
	}
	
	
	
	
	/// <summary>
	/// OnGUI is immediate-mode: controls are rebuilt on every call, and vpos is the running top
	/// edge where the next row goes.
	/// </summary>
	private void OnGUI()
	{
		GUI.Label(new Rect(0, 0, 150, 30),"RehabConnex",displayStyle);
		
		//QUIT GUI
		int vpos = 30;
		if(GUI.Button(new Rect(400, 0, 140, 20),"EXIT", displayTitleStyle))
		{
			Application.Quit();
		}
		
		
		//[RehabConnex]
		//Connection NOT connected hint
		string hintConnectError = "";
		//display warnings if connection is not established
		bool isConnected = this.rehabConnexClient.isConnected();
		// Without a connection this draws a reconnect button and an IP field bound straight to the
		// client's ip, followed by "SET & CONNECT", which reconnects to the typed address.
		if(!isConnected)
		{
			hintConnectError = "  [(RE-)CONNECT TO REHABCONNEX ]";
			vpos += 30;
			if(GUI.Button(new Rect(0,vpos, Screen.width,30), "Not connected "+hintConnectError,displayTitleStyle)){
				ConnectToServer();
			}
			vpos += 40;
			
			this.rehabConnexClient.ip = GUI.TextField(new Rect(0, vpos, Screen.width/3, 30), this.rehabConnexClient.ip);
			
			if(GUI.Button(new Rect(Screen.width/3, vpos, 200, 30), "SET & CONNECT",displayTitleStyle)){
				print("ip: "+this.rehabConnexClient.ip);
				this.ConnectToServer(""+this.rehabConnexClient.ip);
				print("ip: "+this.rehabConnexClient.ip);
			}
			vpos += 30;
			
			vpos += 30;
		}
		
		
		vpos += 5;
		//display software name
		if(GUI.Button(new Rect(0,vpos, Screen.width,50), softwareName+" ^",displayTitleBigSoftwareStyle))
		{
			searchClientName = searchDefaultClientName;
			searchDeviceName = searchDefaultDeviceName;
			searchGame();
			this.showSelectionSoftware = false;
		}
		vpos += 60;
		
		
		//[RehabConnex]
		// OVERVIEW
		if(prefOverviewDisplay){
			if(GUI.Button(new Rect(0,vpos, Screen.width,30), "[CONFIGURATION OF OTHER DEVICES]",displayTitleStyle))
			{
				this.showSelectionSoftware = !this.showSelectionSoftware;
				if(this.showSelectionSoftware){
					this.startSearchOverview();
				}
			}
			
			vpos += 30;
			
			if(showSelectionSoftware)
			{
				if(isConnected){
					
					int cnt = 0;
					ArrayList arrClients = rehabConnexClient.arrClients;
					
					for(int ci=0;ci<arrClients.Count; ci++){
						Client c = (Client)arrClients[ci];
						
						bool showClient = true;
						if(c.category.Equals("configsystem")){showClient = false;}
						if(c.arrDevices.Count == 0){showClient = false;}
						
						if(showClient)
						{
							for(int di=0;di<c.arrDevices.Count; di++)
							{
								
								Device d = (Device)c.arrDevices[di];
								
								if(GUI.Button(new Rect(0, vpos, Screen.width,30), " "+d.name,displayTitleBigStyleSelect))
								{
									//set search name(s)
									searchClientName = c.name;
									searchDeviceName = d.name;
									//start search if such exists
									searchGame();
									this.showSelectionSoftware = false;
								}
								cnt++;
								vpos += 40;
							}
						}
					}
					
					
					// cnt counts drawn devices, so the message appears only when the filter leaves
					// none.
					if(cnt == 0)
					{
						GUI.Label(new Rect(0, vpos, Screen.width,30), "No devices available",displayTitleStyle);
						vpos += 40;
					}
				}
				
			}
		}
		
		
		
		// Shows the current client name; clicking it only closes the device list.
		if(GUI.Button(new Rect(0,vpos, Screen.width,30), searchClientName+"",displayTitleBigStyle))
		{
			this.showSelectionSoftware = false;
		}
		vpos += 60;
		
		
		
		if(isConnected)
		{
			GUI.Label(new Rect(160, 5, 200, 30), "Connected");
			
			// While the search has not succeeded, nothing below this button is drawn.
			if(!searchSoftwareFound)
			{
				if(GUI.Button(new Rect(0,vpos, Screen.width,30), "Software not yet started up! Run manually! [RETRY]",displayTitleStyle))
				{
					print("search again");
					searchGame();
				}
			}
			if(searchSoftwareFound)
			{
				GUI.Label(new Rect(0, vpos, Screen.width,30), "Software is running", displayTitleStyle);
				vpos += 30;
				
				
				// Each caption names the state a click switches to, not the current one.
				string buttonText = "[Show all slots]";
				if(!showConfigOnly){
					buttonText = "[Show only config-slots]";
				}
				if(GUI.Button(new Rect(0, vpos, 200,30),buttonText, displayFieldsFilter))
				{
					showConfigOnly = !showConfigOnly;
				}
				string buttonText2 = "[Config fields needed]";
				if(!showConfigSlotOverview){
					buttonText2 = "[Config fields all]";
				}
				if(GUI.Button(new Rect(200, vpos, 200,30),buttonText2, displayFieldsFilter))
				{
					showConfigSlotOverview = !showConfigSlotOverview;
				}
				vpos += 30;
				
				
				//get all slots from client
				ArrayList arrSlots = rehabConnexClient.GetSystemSlots();
				for(int si=0;si<arrSlots.Count; si++)
					{
						
						Slot sl = (Slot)arrSlots[si];
						bool showSlot = true;
						if(showConfigOnly){
							if(!sl.function.Equals("config")){ showSlot = false;}
						}
						
						if(showSlot){
						
						// clearName wins over slotAbstract, which wins over the plain name. For
						// example, clearName "Speed" and name "s1" show "Speed (s1)".
						string clearSlotname = string.Empty+sl.name;
						string extendedNameConfig = string.Empty+sl.value;
						if(!sl.slotAbstract.Equals(string.Empty))
						{
							clearSlotname = sl.slotAbstract+"("+sl.name+")";
						}
						if(!sl.clearName.Equals(string.Empty))
						{
							clearSlotname = sl.clearName+" ("+sl.name+")";
						}
						if(showConfigSlotOverview){
							clearSlotname = clearSlotname + " " + sl.id;
						}
						GUI.Label(new Rect(0, vpos, Screen.width,30), string.Empty+clearSlotname, displayTitleStyle);
						
						// Fixed x where the value column starts; the direction icon sits 35 px to
						// its left.
						int displayHorSlotFields = 220;//focus slot name + id
						
						//icon
						// < or >
						int iconWidth = 10*Screen.width/100;
						string displayIcon = "<";
						if(sl.slotType.Equals("output")){
							displayIcon = ">";
						}
						GUI.Label(new Rect(displayHorSlotFields-35, vpos, 30,30), string.Empty+displayIcon, displayFieldsValues);
						
						
						
						GUI.Label(new Rect(displayHorSlotFields, vpos, 80,30), extendedNameConfig, displayFieldsValues);
						displayHorSlotFields += 100;
						
						
						//INPUT FIELD for new value
						bool displayEditableInputField = false;
						
						//if config --> normal element need ui
						string strSlotConfigGui = "textfield";//default
						if(sl.configgui.Equals("button")){
							strSlotConfigGui = "button";
						}
						if(showConfigSlotOverview){
							strSlotConfigGui = "*";
						}
						if(strSlotConfigGui.Equals("textfield")){
							displayEditableInputField = true;
						}
						if(!sl.function.Equals("config") ){
							displayEditableInputField = false;
						}
						if(strSlotConfigGui.Equals("*")){
							displayEditableInputField = true;
						}
						//display input-field + set-button
						if(displayEditableInputField){
							iconWidth = 10*Screen.width/100;
							sl.editorValue = GUI.TextField(new Rect(displayHorSlotFields, vpos, iconWidth,30), sl.editorValue);
							displayHorSlotFields = displayHorSlotFields+iconWidth+5;
							iconWidth = 5*Screen.width/100;
							if(GUI.Button(new Rect(displayHorSlotFields, vpos, iconWidth,30), "SET", displayFieldsButtons))
							{
								//read and set value
								setConfigSlotValue(sl);
							}
							displayHorSlotFields += 85;
						}
						
						//True Connect HERE!!
						if(!sl.function.Equals("config") || strSlotConfigGui.Equals("*")){
							iconWidth = 12*Screen.width/100;
							if(GUI.Button(new Rect(displayHorSlotFields, vpos, iconWidth,30), "CONNECT", displayFieldsButtons))
							{
								//show connection select
								if(showConnectSlotId.Equals(string.Empty+sl.id))
								{
									if(showConnectSlotId.Equals(string.Empty))
									{
										showConnectSlotId = string.Empty+sl.id;
									}
									else{
										showConnectSlotId = string.Empty;
									}
								}
								else{
									showConnectSlotId = string.Empty+sl.id;
								}
								connectToThisDevice = null;
							}
							displayHorSlotFields = displayHorSlotFields+iconWidth+5;
							
							
							//display patches
							ArrayList arrPatches = this.rehabConnexClient.arrPatches;
							for(int pi=0;pi<arrPatches.Count;pi++){
								Patch pa = (Patch)arrPatches[pi];
								
								bool isDisplayable = false;
								string patchText = string.Empty+pa.toName;
								if(sl.slotType.Equals("output")){
									patchText = string.Empty+pa.fromName;
								}
								if(sl.slotType.Equals("pushpull")){
									patchText = string.Empty+pa.fromName;
								}
								
								if(pa.toId.Equals(sl.id)){
									isDisplayable = true;
								}
								if(pa.fromId.Equals(sl.id)){
									isDisplayable = true;
								}
								
								if(isDisplayable){
									// "x" removes the patch by id and refreshes the overview, so
									// the patch list is rebuilt from the server.
									if(GUI.Button(new Rect(displayHorSlotFields, vpos, 10,30), "x", displayFieldsButtons))
									{
										rehabConnexClient.SendConfigMessageAndWaitForReply("remove",pa.id,string.Empty);
										startSearchOverview();
									}
									displayHorSlotFields += 12;
									iconWidth = 12*Screen.width/100;
									// Clicking the name jumps to the device at that end of the
									// patch. The path must start with "root.server.clients." and
									// contain ".devices."; otherwise Substring throws. For
									// example, "root.server.clients.game.devices.pad.slots.x"
									// gives client "game" and device "pad".
									if(GUI.Button(new Rect(displayHorSlotFields, vpos, iconWidth,30), string.Empty+patchText, displayFieldsButtons))
									{
										//take connected device-id path!!
										string patchPath = string.Empty;
										if(sl.slotType.Equals("input")){
											patchPath = string.Empty+pa.toPath;
										}
										if(sl.slotType.Equals("output")){
											patchPath = string.Empty+pa.fromPath;
										}
										if(sl.slotType.Equals("pushpull")){
											patchPath = string.Empty+pa.fromPath;
										}
										string cleanPath = patchPath.Substring("root.server.clients.".Length);
										int nextIndex = cleanPath.IndexOf(".");
										searchClientName = cleanPath.Substring(0,nextIndex);
										string searchDevice = cleanPath.Substring(nextIndex+".devices.".Length);
										int nextIndex2 = searchDevice.IndexOf(".");
										searchDeviceName = searchDevice.Substring(0,nextIndex2);
										searchGame();
										
									}
									displayHorSlotFields = displayHorSlotFields+iconWidth+10;
								}
							}
						}
							
						
						//configvalues
						string[] aVals = null;
						
						// Each comma-separated configvalue becomes a button whose label comes from
						// configvalueslabels at the same index, falling back to the raw value. The
						// button matching the current value gets the selected style. Together the
						// buttons take half the screen: four values on 1000 px are 125 px each.
						if(!sl.configvalues.Equals(string.Empty))
						{
							aVals = sl.configvalues.Split(new char[] { ',' });
							string[] labelList = sl.configvalueslabels.Split(new char[] { ',' });
							for(int j=0;j<aVals.Length;j++){
								string strSelectButtonCaption = string.Empty+aVals[j];
								string strSelectButtonCaptionLabel = strSelectButtonCaption;
								if(!sl.configvalueslabels.Equals(string.Empty) && j<labelList.Length){
									strSelectButtonCaptionLabel = labelList[j];
								}
								string strSelected = "";
								GUIStyle gSelected = displayFieldsButtons;
								if(strSelectButtonCaption.Equals(sl.value)){
									
									strSelected = "";
									gSelected = displayFieldsButtonsSelected;
								}
								int displayFieldsButtonsSize = Screen.width/2/aVals.Length;
								if(GUI.Button(new Rect(displayHorSlotFields, vpos, displayFieldsButtonsSize,30), string.Empty+strSelected+strSelectButtonCaptionLabel, gSelected))
								{
									sl.editorValue = strSelectButtonCaption;
									setConfigSlotValue(sl);
								}
								displayHorSlotFields = displayHorSlotFields+displayFieldsButtonsSize;
								displayHorSlotFields = displayHorSlotFields+2;
							}
						}
						
						displayHorSlotFields = displayHorSlotFields+5;
						
						
						
						//[RELAYSLOTS]
						//take the current value from that relaydata (and add it)
						if(!sl.relayslot.Equals(string.Empty)){
							string relaySlotStaticValue = ""+sl.relayslotValue;
							
							iconWidth = 20*Screen.width/100;
							if(GUI.Button(new Rect(displayHorSlotFields, vpos, iconWidth,30), "Take act. val: "+relaySlotStaticValue+" ", displayFieldsButtons))
							{
								//read and set value
								sl.editorValue = relaySlotStaticValue;
								setConfigSlotValue(sl);
							}
							displayHorSlotFields += iconWidth;
						}
						
						
						
						
						vpos += 35;
						
						
						
						
						//please connect to => show all candidate devices
						if(showConnectSlotId.Equals(string.Empty+sl.id))
						{
							string conType = sl.slotType;
							ArrayList arrConnectClients = rehabConnexClient.arrClients;
							int connectHorPos = 5;
							int connectButtonWidth = Screen.width*22/100;
							for(int ci=0;ci<arrConnectClients.Count; ci++){
								Client c = (Client)arrConnectClients[ci];
								
								bool showClient = true;
								if(c.category.Equals("configsystem")){showClient = false;}
								if(c.arrDevices.Count == 0){showClient = false;}
								
								if(showClient)
								{
									for(int di=0;di<c.arrDevices.Count; di++)
									{
										if(di != 0 && di%4 == 0){
											vpos += 40;
											connectHorPos = 5;
										}
										Device d = (Device)c.arrDevices[di];
										GUIStyle deviceStyle = displayConnectionButtonsSelect;
										if(d == connectToThisDevice){
											deviceStyle = displayFieldsButtons;
										}
										if(GUI.Button(new Rect(connectHorPos, vpos, connectButtonWidth,30), " "+d.name, deviceStyle))
										{
											connectToThisDevice = d;
											strConnectionType = conType;
										}
										connectHorPos = connectHorPos+connectButtonWidth+5;
									}
								}
							}
							vpos += 40;
						}
						
						//show the slots of the selected device
						if(showConnectSlotId.Equals(string.Empty+sl.id) && connectToThisDevice != null)
						{
							vpos = ShowConnectionSelection(connectToThisDevice.id,strConnectionType,vpos);
						}
						}
					}
			}
		}
		
		
		
		
				
		//======== DEBUG ==
		if(flagDebugLayer)
		{
			//Handle Debug Action (show, hide debug button)
			if(GUI.Button(new Rect(Screen.width-50,0, 50,30), "debug", displayStyle))
			{
				debugLayer = !debugLayer;
			}
			
			
			if(debugLayer){
				GUI.Label(new Rect(0, 30, Screen.width,Screen.height), string.Empty, displayOverlayStyle);
				GUI.Label(new Rect(0, 30, Screen.width,20), "DEBUG", displayTitleStyle);
				// The overlay lists the slotData entries, the last ten waiting messages, the
				// system slots and the patches.
				ArrayList arrDataSlots = rehabConnexClient.slotData.getSlotArray();
				Slot dataSlot;
				string dataSlotsText = "--- Slots ---";
				for(int i=0;i<arrDataSlots.Count;i++){
					dataSlot = (Slot)arrDataSlots[i];
					dataSlotsText += "\n"+i+": "+dataSlot.path+" "+dataSlot.name+" "+dataSlot.dataValue;
				}
				GUI.Label(new Rect(10,10,450,200), dataSlotsText);
				
				string debugText = "Messages";
	        	int hpos = Screen.width/2;
				int vpos2 = -10;
				
				GUI.Label(new Rect(hpos,vpos2,450,200), "DoCommand and wait");
				doJobCommand = GUI.TextField(new Rect(hpos,vpos2+20,50, 20), doJobCommand);
				doJobPath = GUI.TextField(new Rect(hpos+50,vpos2+20,50, 20), doJobPath);
				doJobArgument = GUI.TextField(new Rect(hpos+100,vpos2+20,120, 20), doJobArgument);
				if(GUI.Button(new Rect(hpos+230,vpos2+20, 70,20), "send"))
				{
					rehabConnexClient.SendConfigMessageAndWaitForReply(doJobCommand,doJobPath,doJobArgument);
				}
				
				
				// Only the last ten messages are shown; with 25 waiting, indices 15 to 24 are
				// listed.
				ArrayList arrConfigMessages = rehabConnexClient.GetConfigMessagesWaiting();
	        	ConfigMessage cmTemp;
	        	int maxMessages = 0;
	        	if(arrConfigMessages.Count > 10){
					maxMessages = arrConfigMessages.Count-10;
				}
	        	for(int i=maxMessages;i<arrConfigMessages.Count;i++){
	           		cmTemp = (ConfigMessage)arrConfigMessages[i];
	           		debugText+= "\n "+i+"  "+cmTemp.externalId+" ["+cmTemp.command+"] {"+cmTemp.path+"} "+cmTemp.argument+" > ("+cmTemp.status+") > ("+cmTemp.replyStatus+") "+cmTemp.replyArgument;
	        	}
				
				debugText += "\nSlots ";
				ArrayList arrSlots2 = rehabConnexClient.GetSystemSlots();
				Slot sl2;
				for(int i=0;i<arrSlots2.Count; i++){
					sl2 = (Slot)arrSlots2[i];
					debugText+= "\n "+i+" {"+sl2.id+"}/"+sl2.slotAbstract+"/ ["+sl2.status+"] +"+
						sl2.slotType+"+|"+sl2.function+"| ("+sl2.name+"/"+sl2.clearName+") v:"+sl2.value+" o:"+sl2.owner+" c: <"+sl2.configgui+" /"+sl2.configvalues+" / "+sl2.configvalueslabels+" / r: "+sl2.relayslot+"> ";
				}
				debugText += "\nPatches ";
				ArrayList arrPatches = rehabConnexClient.arrPatches;
				Patch pa;
				for(int i=0;i<arrPatches.Count; i++){
					pa = (Patch)arrPatches[i];
					debugText+= "\n "+i+" {"+pa.id+"} slotA: "+pa.fromId+"/"+pa.fromPath+"/"+pa.fromName+"/"+pa.fromLabel+"\nslotB: "+pa.toId+"/"+pa.toPath+"/"+pa.toName+"/"+pa.toLabel+" ";
				}
				GUI.Label(new Rect(hpos,vpos2+50,Screen.width/2,700), debugText);
				
				
			}
		}
		//======== END DEBUG ==
	}
	
	
	/// <summary>
	/// Finds connectToThisDevice by reference under the same client filter and draws one button for
	/// each of its slots, four per row. It returns the advanced y position. A "[ ] " prefix marks
	/// types that fit: input with output or pushpull, output with input or pushpull, and pushpull
	/// with any type. Every slot is clickable regardless of the prefix.
	/// </summary>
	public int ShowConnectionSelection(string slotId,string slotType,int ypos){
		
		ArrayList arrClients = rehabConnexClient.arrClients;
		
		for(int ci=0;ci<arrClients.Count; ci++){
			Client c = (Client)arrClients[ci];
			
			bool showClient = true;
			if(c.category.Equals("configsystem")){showClient = false;}
			if(c.arrDevices.Count == 0){showClient = false;}
			if(showClient)
			{
				for(int di=0;di<c.arrDevices.Count; di++)
				{
					
					Device d = (Device)c.arrDevices[di];
					if(d == connectToThisDevice){
						int addedSlotList = 0;
						
						int iconWidthx = 0;
						int connectButtonWidth = Screen.width*22/100;
						int disHorSlotFieldsx = 0;
						
						for(int sli=0;sli<d.arrSlots.Count; sli++)
						{
							Slot sl = (Slot)d.arrSlots[sli];
							bool usableType = false;
							if(slotType.Equals("input")){
								if(sl.slotType.Equals("output")){
									usableType = true;
								}
								if(sl.slotType.Equals("pushpull")){
									usableType = true;
								}
							}
							if(slotType.Equals("output")){
								if(sl.slotType.Equals("input")){
									usableType = true;
								}
								if(sl.slotType.Equals("pushpull")){
									usableType = true;
								}
							}
							if(slotType.Equals("pushpull")){
								//pullpush with pullpush
								usableType = true;
							}
							string usableTypeSlot = string.Empty;
							if(usableType){
								usableTypeSlot = "[ ] ";
							}
							
							if(GUI.Button(new Rect(disHorSlotFieldsx, ypos, iconWidthx+connectButtonWidth, 20), usableTypeSlot+string.Empty+sl.label+" ("+sl.name+")",displayConnectionButtonsSelect))
							{
								// The slot whose panel is open becomes the other end of the new
								// patch.
								string targetSlotId = showConnectSlotId;
								DoPatchAction(sl,targetSlotId);
								
								Slot tempSlot = getSlotForId(targetSlotId);
								string loggedPath = string.Empty;
								if(tempSlot != null){
									loggedPath = tempSlot.path;
								}
								Debug.Log ("GameLogic.AddPath="+sl.path+" > "+loggedPath);
								// The chosen path is appended to pathToId.txt in the working
								// directory.
								System.IO.File.AppendAllText("pathToId.txt","\n"+sl.path);
								
							}
							addedSlotList++;
							//[Column Limit] by:
							disHorSlotFieldsx = disHorSlotFieldsx+iconWidthx+connectButtonWidth+5;
							if(addedSlotList%4 == 0){
								ypos += 30;
								disHorSlotFieldsx = 0;
							}
						}
						// Moves below the last row; when the slot count is a multiple of four, an
						// extra 30 px has already been added.
						ypos += 30;
					}
				}
			}
		}
		
		return ypos;
		
	}
	
	
	/// <summary>
	/// For output and pushpull slots, the path is the open slot id and the argument is sl.id; for
	/// input slots the two are swapped. Any other type sends nothing, but the panel still closes
	/// and the overview still refreshes.
	/// </summary>
	public void DoPatchAction(Slot sl,string slotId){
		if(sl.slotType.Equals("output")){
			this.rehabConnexClient.SendConfigMessageAndWaitForReply("patch",slotId,string.Empty+sl.id);
		}
		if(sl.slotType.Equals("input")){
			this.rehabConnexClient.SendConfigMessageAndWaitForReply("patch",string.Empty+sl.id,slotId);
		}
		if(sl.slotType.Equals("pushpull")){
			this.rehabConnexClient.SendConfigMessageAndWaitForReply("patch",slotId,string.Empty+sl.id);
		}
		
		this.showConnectSlotId = string.Empty;
		
		//refresh overview
		this.startSearchOverview();
		
		
	}
	
	
	/// <summary>
	/// Returns the network value.
	///  without updating the value from rehabconnex
	/// </summary>
	/// <returns>
	/// The network value.
	/// </returns>
	/// <param name='inName'>
	/// In name.
	/// </param>
	public string getNetworkValue(string inName){
		
		// Reads the cached slot data by name; no request is sent.
		return rehabConnexClient.slotData.getValueByName(inName);
		
		
	}
	
	/// <summary>
	/// Sets a slot on the current target by name. With the defaults and the name "speed", the path
	/// is "server.clients.services.devices.services.slotsets.normalized.slots.speed". Nothing is
	/// sent while disconnected.
	/// </summary>
	public void sendNetworkValue(string inName, string inMessage){
		if(rehabConnexClient.isConnected()){
			rehabConnexClient.SendConfigMessageAndWaitForReply("set","server.clients."+searchClientName+".devices."+searchDeviceName+".slotsets.normalized.slots."+inName,inMessage);
		}
	}
	
}
