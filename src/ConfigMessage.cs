/// <summary>
/// One request to the server and, once it has come, its reply. Every string starts empty;
/// replyStatus turns "ok" or "error" when the reply is in.
/// </summary>
public class ConfigMessage
{
	public string externalId = string.Empty;
	public string command = string.Empty;
	public string path = string.Empty;
	public string argument = string.Empty;
	public string status = string.Empty;
	public string replyStatus = string.Empty;
	public string replyArgument = string.Empty;
	public bool replyUtilised = false;
	
	public ConfigMessage()
	{
	}
}
