/*
 * Holds one item added to an OpcGroup: its handles, item ID, active flag and requested type.
 */
using System.Runtime.InteropServices;

public class OpcGroupItem
{
    public int ServerHandle { get; set; }
    public int ClientHandle { get; set; }
    public string ItemId { get; set; }
    public bool Active { get; set; }
    public VarEnum CanonicalDataType { get; set; }
}
