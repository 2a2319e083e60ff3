/*
 * Lists four identifier kinds as ints; Numeric is zero, so it's the default.
 */
namespace DormeLor.OpcUa;

internal enum UaIdType : int
{
    Numeric,
    String,
    Guid,
    Opaque,
}
