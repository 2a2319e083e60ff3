/*
 * Holds the outcome of a tag operation: success, message, error code, tag and connection
 * identifiers, any exception, and whether the tag is new.
 */
using System;

namespace DormeLor.Data;

public class TagOperationResult
{
    public bool Success { get; set; }
    public string Message { get; set; }
    public string ErrorCode { get; set; }
    public string TagName { get; set; }
    public int? ConnectionId { get; set; }
    public int? TagId { get; set; }
    public Exception Exception { get; set; }
    public bool IsNew { get; set; }
}
