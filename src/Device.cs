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
	
	public ArrayList getSlotArray() {
		return arrSlots;
	}
	
	/// <summary>
	/// The last value the server gave for the slot of that name; empty when there is no such slot.
	/// </summary>
	public string getValueByName(string slotName) {
		foreach(Slot sl in arrSlots) {
			if(sl.name.Equals(slotName)) {
				return sl.dataValue;
			}
		}
		return string.Empty;
	}

}
