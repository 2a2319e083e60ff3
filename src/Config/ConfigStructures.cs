using System;
using System.Collections.Generic;

namespace DormeLor.Config
{
    /// <summary>
    /// Informace o instanci PLC připojení načtené z databáze
    /// </summary>
    public class ConnectionInfo
    {
        /// <summary>
        /// ID instance v DB - pro aktualizaci stavu
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Název instance - používá se pro identifikaci v logu
        /// </summary>
        public string InstanceName { get; set; }
        /// <summary>
        /// IP adresa nebo hostname PLC
        /// </summary>
        public string Host { get; set; }
        /// <summary>
        /// TCP port S7 komunikace
        /// </summary>
        public int Port { get; set; }
        /// <summary>
        /// Interval čtení v milisekundách
        /// </summary>
        public int PollIntervalMs { get; set; }
        /// <summary>
        /// Zda je instance aktivní - povoluje čtení
        /// </summary>
        public bool Active { get; set; }
        /// <summary>
        /// Kód typu driveru pro výpis v logu
        /// </summary>
        public string DriverTypeCode { get; set; }
        /// <summary>
        /// Zobrazovaný název driveru
        /// </summary>
        public string DriverDisplayName { get; set; }
    }

    /// <summary>
    /// Konfigurace vnitřní systémové proměnné
    /// </summary>
    public class SystemTagConfig
    {
        public string OpcItemId { get; set; }
        public string DefaultValue { get; set; }
        public string Units { get; set; }
        public string DataType { get; set; }
        public int AccessRights { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Konfigurace driveru načtená z databáze
    /// </summary>
    public class DriverConfig
    {
        public int Id { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public int PollInterval { get; set; }
        public string ConnectionString { get; set; }
        public string ConfigJson { get; set; }
        /// <summary>
        /// Used as a default of 1 when the driver row gives no value.
        /// </summary>
        public byte SlaveId { get; set; } = 1;
        /// <summary>
        /// Default timeout of 5000 ms (5 s), used with RetryCount when the row leaves them unset.
        /// </summary>
        public int TimeoutMs { get; set; } = 5000;
        public int RetryCount { get; set; } = 3;
        public bool SimulationMode { get; set; } = false;
        /// <summary>
        /// Starts as an empty list, never null, so callers can iterate and add tags directly.
        /// </summary>
        public List<TagConfig> Tags { get; set; } = [];
    }

    /// <summary>
    /// Konfigurace tagu načtená z driver_tags v DB
    /// </summary>
    public class TagConfig
    {
        public string OpcItemId { get; set; }
        /// <summary>
        /// Null, not "", when no register type is set.
        /// </summary>
        public string RegisterType { get; set; } = null;
        public ushort Address { get; set; }
        /// <summary>
        /// Offset 0 and Scale 1 are the neutral defaults for an offset and a scale.
        /// </summary>
        public float Offset { get; set; } = 0f;
        public float Scale { get; set; } = 1f;
        public string ByteOrder { get; set; }
        public int PollInterval { get; set; }
        public string Url { get; set; }
        public string JsonPath { get; set; }
        /// <summary>
        /// This per-tag default of 1 is separate from DriverConfig.SlaveId and does not inherit
        /// from it.
        /// </summary>
        public byte SlaveId { get; set; } = 1;
        public string TypeSpecific { get; set; } = "";
        public int RegisterCount { get; set; }
        /// <summary>
        /// "VT_R4" is the data type when the tag row gives none.
        /// </summary>
        public string DataType { get; set; } = "VT_R4";
    }

    /// <summary>
    /// Informace o tagu z live_tags + tag_library + driver_connections
    /// </summary>
    public class TagInfo
    {
        public int Id { get; set; }
        public string Units { get; set; }
        public string BoolText { get; set; }
        public string OpcItemId { get; set; }
        public string TagName { get; set; }
        public string Description { get; set; }
        public string DataType { get; set; }
        /// <summary>
        /// Nullable, so a missing value stays distinct from 0.
        /// </summary>
        public int? AccessRights { get; set; }
        public string InitialValue { get; set; }
        /// <summary>
        /// These flags are int rather than bool, so any stored value is kept as read.
        /// </summary>
        public int IsSimulated { get; set; }
        public int Active { get; set; }
        public string DriverName { get; set; }
        public int ArchiveEnabled { get; set; }
        /// <summary>
        /// Defaults to 0 when no poll interval is loaded.
        /// </summary>
        public int PollIntervalMs { get; set; } = 0;
    }

    /// <summary>
    /// Statistiky driveru pro zobrazení v logu
    /// </summary>
    public class DriverStats
    {
        public int Id { get; set; }
        public string TypeCode { get; set; }
        public string DisplayName { get; set; }
        public bool Active { get; set; }
        public int ConnectionCount { get; set; }
        public int TagCount { get; set; }
    }
}
