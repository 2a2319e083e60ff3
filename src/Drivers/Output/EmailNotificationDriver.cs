/*
 * Plain settings holders for alarm notifications: contacts with their channels and block filter,
 * an SMS gateway with its recipients, and a mail server. They hold only public fields with
 * defaults and have no behaviour beyond FullName.
 */
namespace DormeLor.Drivers.Output;

/// <summary>Kontakt pro notifikace z alarmů.</summary>
public sealed class NotifyContact
{
    public string Id = "";
    public string FirstName = "";
    public string LastName = "";
    public bool NotifyEmail;
    public bool NotifySms;
    public string Email = "";
    public string Phone = "";
    public bool AllBlocks = true;
    public List<int> Blocks = new();

    /// <summary>
    /// Trim removes the joining space when one part is empty, so "" and "Novak" give "Novak" and
    /// two empty parts give "".
    /// </summary>
    public string FullName => (FirstName + " " + LastName).Trim();
}

/// <summary>Adresát SMS.</summary>
public sealed class SmsRecipient
{
    public string Name = "";
    public string Phone = "";
    public bool Active = true;
}

/// <summary>Konfigurace SMS gateway + její adresáti.</summary>
public sealed class SmsGatewayConfig
{
    public bool Enabled;
    public bool LocalGateway;       // lokální modem
    public string Url = "";
    public string Method = "POST";
    public string User = "";
    public string Password = "";
    public string ApiKeyHeader = "X-API-Key";
    public string ApiKey = "";
    public string To = ""; // globální fallback
    public List<SmsRecipient> Recipients = new();
    /// <summary>
    /// The default is a JSON object body. The brace tokens such as {phone} and {message} are plain
    /// text inside this string.
    /// </summary>
    public string BodyTemplate = "{\"phone\":\"{phone}\",\"message\":\"{message}\",\"recipient\":\"{name}\",\"source\":\"{source}\"}";
    public string ContentType = "application/json";
    public int StatusIntervalSec = 20;
    public string TlsFingerprint = "";
}

public sealed class MailConfig
{
    public bool Enabled;
    public string Host = "";
    public int Port = 587;
    public bool Ssl = true;
    public string User = "";
    public string Password = "";
    public string From = "";
    public string To = "";
    public string SubjectTemplate = "{level}: {name}";
    /// <summary>
    /// Lines end with CRLF. The "-- " line followed by {source} follows the usual mail signature
    /// delimiter.
    /// </summary>
    public string BodyTemplate =
        "{message}\r\n\r\nTag:      {tag}\r\nPopis:    {description}\r\nHodnota:  {value}\r\nMez:      {limit}\r\nČas:      {time}\r\nServer:   {server}\r\n\r\n-- \r\n{source}";
}
