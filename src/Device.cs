using UnityEngine;
using System.Collections;

public class Device {
	
	public string id = string.Empty;
	public string name = string.Empty;
	public string label = string.Empty;
	public string function = string.Empty;
	
	public ArrayList arrSlots = new ArrayList();
	
	
	
	public Device () {
	
	}
	
	
	/// <summary>
	/// Appends a slot holding only the id; duplicates are kept, and an empty list means no slots.
	/// </summary>
	public void AddSlot(string slotId) {
		Slot sl = new Slot();
		sl.id = slotId;
		arrSlots.Add(sl);
	}

}
