/*
 * Names server values as ints; None is zero, the default for unset fields.
 */
namespace DormeLor.OpcUa;

internal enum SysVal : int
{
    None,
    NamespaceArray,
    ServerArray,
    ServerStatus,    
    ServerState,
    CurrentTime,
    StartTime,
}
