using UnityEngine;

/// <summary>
/// Component of the scene object "RehabConnexGameClient": owns the one RehabConnexClientUnity,
/// connects it to the server and applies the replies that have arrived, on the main thread, every
/// frame.
/// </summary>
public class InitRehabConnex : MonoBehaviour
{
	public string ip = "127.0.0.1";
	public int port = 42000;
	private RehabConnexClientUnity rehabConnexClient = new RehabConnexClientUnity();
	
	/// <summary>
	/// Connects the client unless it is connected already; an empty ip means the default server.
	/// </summary>
	public RehabConnexClientUnity getRehabConnexClientUnity(string serverIp)
	{
		if(!rehabConnexClient.isConnected()){
			if(serverIp.Equals(string.Empty)){
				serverIp = ip;
			}
			rehabConnexClient.Connect(serverIp, port);
		}
		return rehabConnexClient;
	}
	
	private void Update()
	{
		rehabConnexClient.ProcessReplies();
	}
}
