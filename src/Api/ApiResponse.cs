using System.IO;
using Microsoft.AspNetCore.Http;

namespace DormeLor.Api;

/// <summary>
/// The response side of one HTTP exchange, written to ASP.NET Core's HttpContext. Headers, status
/// and length are set before the body is written.
/// </summary>
public sealed class ApiResponse
{
    private readonly HttpContext _http;

    public ApiResponse(HttpContext http)
    {
        _http = http;
    }

    public int StatusCode
    {
        get => _http.Response.StatusCode;
        set => _http.Response.StatusCode = value;
    }

    public string ContentType
    {
        get => _http.Response.ContentType;
        set => _http.Response.ContentType = value;
    }

    public long ContentLength64
    {
        set => _http.Response.ContentLength = value;
    }

    public Stream OutputStream => _http.Response.Body;

    public void AddHeader(string name, string value)
    {
        _http.Response.Headers.Append(name, value);
    }
}
