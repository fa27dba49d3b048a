/// <summary>
/// One slot of a device as the server reports it. Each attribute comes from the slot's child node
/// of the same name in lower case; every field starts as an empty string.
/// </summary>
public class Slot
{
	public string id = string.Empty;
	public string name = string.Empty;
	public string label = string.Empty;
	public string path = string.Empty;
	// value shows local edits until the next poll; dataValue is only what the server said.
	public string value = string.Empty;
	public string editorValue = string.Empty;
	public string dataValue = string.Empty;
	public string function = string.Empty;
	public string slotAbstract = string.Empty;
	public string clearName = string.Empty;
	public string slotType = string.Empty;
	public string configgui = string.Empty;
	public string configvalues = string.Empty;
	public string configvalueslabels = string.Empty;
	public string relayslot = string.Empty;
	public string relayslotValue = string.Empty;
	public string relayslotClientId = string.Empty;
	public string owner = string.Empty;
	// status of the last value poll: "ok" or "error"
	public string status = string.Empty;
	
	public Slot()
	{
	}
	
	/// <summary>
	/// relayslot is a path below the client, e.g. "devices.d.slotsets.normalized.slots.s", so the
	/// client's path comes first.
	/// </summary>
	public string GetSlotPathAbsolute()
	{
		return relayslotClientId+"."+relayslot;
	}
}
