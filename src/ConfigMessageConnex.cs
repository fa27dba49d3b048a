/// <summary>
/// One line of the configuration protocol as RehabConnexConfig sends or receives it:
/// "command externalId path argument appendix". Every field starts as an empty string.
/// </summary>
public class ConfigMessageConnex
{
    public string command = string.Empty;
    public string externalId = string.Empty;
    public string path = string.Empty;
    public string argument = string.Empty;
    public string appendix = string.Empty;
}
