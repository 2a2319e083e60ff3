/*
 * Wraps one HttpContext in a request adapter and a response adapter, both built from it.
 */
using Microsoft.AspNetCore.Http;

namespace DormeLor.Api;

public sealed class ApiContext
{
    public ApiContext(HttpContext http)
    {
        Request = new ApiRequest(http);
        Response = new ApiResponse(http);
    }

    public ApiRequest Request { get; }
    public ApiResponse Response { get; }
}
