using System;

namespace DormeLor.Drivers.Gateway
{
    /// <summary>
    /// Jedna zachycená zpráva pro GUI sniffer (live tail).
    /// </summary>
    public sealed class GatewayMessage
    {
        /// <summary>UTC timestamp zachycení zprávy.</summary>
        public DateTime TimeUtc;

        /// <summary>Topic, na kterém zpráva prošla.</summary>
        public string Topic;

        /// <summary>Zdroj zprávy.</summary>
        public string Source;

        /// <summary>Content-Type / typ hodnoty pro zobrazení.</summary>
        public string ContentType;

        /// <summary>Obsah zprávy.</summary>
        public string Body;

        /// <summary>Příznak, že obsah zprávy byl zkrácen.</summary>
        public bool Truncated;
    }
}
