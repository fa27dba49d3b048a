using System.Collections;

/// <summary>
/// A node of the server's tree as RehabConnexConfig knows it: a client, device, slotset, slot or
/// patch. A patch's argument is the id of the node it leads to. Every string starts empty.
/// </summary>
public class Node
{
    public string id = string.Empty;
    public string nodeType = string.Empty;
    public string name = string.Empty;
    public string argument = string.Empty;
    public string path = string.Empty;
    public ArrayList children = new ArrayList();
}
