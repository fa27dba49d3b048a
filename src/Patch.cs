/// <summary>
/// Plain record of one patch: its id plus each end's slot id, path, name and label, all empty by
/// default.
/// </summary>
public class Patch
{
	public string id = string.Empty;
	public string fromId = string.Empty;
	public string fromPath = string.Empty;
	public string fromName = string.Empty;
	public string fromLabel = string.Empty;
	public string toId = string.Empty;
	public string toPath = string.Empty;
	public string toName = string.Empty;
	public string toLabel = string.Empty;
	
	public Patch()
	{
	}
}
