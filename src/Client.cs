/*
 * Holds a client's descriptive strings and an untyped list of Device objects.
 */
using UnityEngine;
using System.Collections;

public class Client {

	public string id = string.Empty;
	public string name = string.Empty;
	public string label = string.Empty;
	public string category = string.Empty;
	
	public ArrayList arrDevices = new ArrayList();
	
	
	
	public Client () {
	
	}
	
	
		
	/// <summary>
	/// Each call appends a new Device with only its id set, so duplicate ids are kept.
	/// </summary>
	public void AddDevice(string deviceId) {
		Device dev = new Device();
		dev.id = deviceId;
		arrDevices.Add(dev);
	}
}
