using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace DormeLor.Api;

/// <summary>
/// The request side of one HTTP exchange, read from ASP.NET Core's HttpContext. Headers and the
/// query are plain string lookups (null when absent, names ignore case; repeated values are joined
/// with commas).
/// </summary>
public sealed class ApiRequest
{
    private readonly HttpContext _http;
    private Uri _url;
    private NameValueCollection _headers, _query;
    private byte[] _body;

    public ApiRequest(HttpContext http)
    {
        _http = http;
    }

    /// <summary>Full URL; AbsolutePath stays percent-encoded and Query starts with "?".</summary>
    public Uri Url
    {
        get
        {
            if (_url != null) return _url;
            HttpRequest r = _http.Request;
            string rest = r.PathBase.ToUriComponent() + r.Path.ToUriComponent() + r.QueryString.ToUriComponent();
            string scheme = string.IsNullOrEmpty(r.Scheme) ? "http" : r.Scheme;
            // A request without a usable Host header still gets a URL; only the path and query are
            // read from it.
            if (!r.Host.HasValue || !Uri.TryCreate(scheme + "://" + r.Host.ToUriComponent() + rest, UriKind.Absolute, out _url))
                _url = new Uri(scheme + "://localhost" + rest);
            return _url;
        }
    }

    public string HttpMethod => (_http.Request.Method ?? "GET").ToUpperInvariant();

    /// <summary>Client address and port; null when the connection has no remote address.</summary>
    public IPEndPoint RemoteEndPoint
    {
        get
        {
            IPAddress a = _http.Connection.RemoteIpAddress;
            if (a == null) return null;
            if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
            return new IPEndPoint(a, _http.Connection.RemotePort);
        }
    }

    public bool IsSecureConnection => _http.Request.IsHttps;

    /// <summary>True when the client is loopback or the server's own address.</summary>
    public bool IsLocal
    {
        get
        {
            IPAddress remote = _http.Connection.RemoteIpAddress;
            if (remote == null) return false;
            IPAddress local = _http.Connection.LocalIpAddress;
            return IPAddress.IsLoopback(remote) || (local != null && remote.Equals(local));
        }
    }

    public NameValueCollection Headers
    {
        get
        {
            if (_headers != null) return _headers;
            var h = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in _http.Request.Headers) h.Add(kv.Key, kv.Value.ToString());
            return _headers = h;
        }
    }

    public NameValueCollection QueryString
    {
        get
        {
            if (_query != null) return _query;
            var q = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in _http.Request.Query) q.Add(kv.Key, kv.Value.ToString());
            return _query = q;
        }
    }

    /// <summary>The body; after <see cref="BufferBody"/> each read gets a fresh copy.</summary>
    public Stream InputStream => _body != null ? new MemoryStream(_body, false) : _http.Request.Body;

    /// <summary>Charset of the Content-Type header, UTF-8 when none or unknown.</summary>
    public Encoding ContentEncoding
    {
        get
        {
            if (MediaTypeHeaderValue.TryParse(_http.Request.ContentType, out var mt) && mt.Charset.HasValue)
                try { return Encoding.GetEncoding(mt.Charset.Value.Trim('"')); } catch (ArgumentException) { }
            return Encoding.UTF8;
        }
    }

    /// <summary>Reads the whole body once and keeps it, so that it can be read again later.</summary>
    public byte[] BufferBody()
    {
        if (_body != null) return _body;
        var ms = new MemoryStream();
        _http.Request.Body.CopyTo(ms);
        return _body = ms.ToArray();
    }
}
