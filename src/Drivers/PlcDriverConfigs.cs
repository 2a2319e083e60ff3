using System.Runtime.InteropServices;
using S7.Net;

namespace DormeLor.Drivers;

/// <summary>
/// Конфигурация опроса одного Modbus тега.
/// Может быть задана в appsettings.json (прошивка) или в Web UI (пользователь).
/// Источник передаётся через ISourceConfiguration адаптера.
/// </summary>
public class ModbusTagEntry
{
    /// <summary>SlaveID устройства (0–247)</summary>
    public byte SlaveId         { get; set; }
    /// <summary>Тип регистра: HoldingRegister / InputRegister / Coil / DiscreteInput</summary>
    public ModbusRegisterType RegisterType { get; set; }
    /// <summary>Смещение начального регистра (0-based)</summary>
    public ushort Address       { get; set; }
    /// <summary>Количество регистров; 1=int16, 2=int32/float, 4=int64/double</summary>
    public ushort RegisterCount { get; set; }
    /// <summary>
    /// Порядок байтов для 2/4-регистровых значений при Modbus TCP (RegisterCount &gt;= 2).
    ///   BigEndian, BigEndianSwapped, LittleEndian, LittleEndianSwapped
    /// Игнорируется для 1-регистровых тегов.
    /// </summary>
    public string ByteOrder     { get; set; }
    /// <summary>
    /// Длина строки в символах для контроллеров строковых регистров.
    /// &gt; 0 — читать регистры как ASCII-строку из нужного количества ushort-регистров
    ///       и выдать её как строку OPC.
    ///       Каждый регистр содержит 2 ASCII-символа, старший байт — первый символ (High byte first).
    /// 0  — обычный числовой режим.
    /// </summary>
    public int StringLength     { get; set; } = 0;
    /// <summary>
    /// Unlike the Siemens poll settings, this name carries no unit, and it has no initializer, so
    /// an entry that omits it reads as 0. Scale below also has no initializer and is 0 when
    /// omitted, unlike SiemensTagEntry.Scale, which starts at 1.00.
    /// </summary>
    public int PollInterval     { get; set; }
    /// <summary>Сигнал/Масштаб: умножение перед сохранением. Применимо к int и float.</summary>
    public float Scale          { get; set; }
    /// <summary>Сигнал/Смещение: добавляется после масштабирования. 0 = без смещения.</summary>
    public float Offset         { get; set; } = 0f;

    /// <summary>
    /// Номер бита (0–15) внутри 16-битного регистра для дискретного чтения.
    /// -1 = обычный режим.
    /// 0 = бит 0 (LSB), ..., 15 = бит 15 (MSB); порядок соответствует весу бита в слове.
    /// </summary>
    public int BitNumber        { get; set; } = -1;

    /// <summary>Имя тега в OPC-адресном пространстве Modbus TCP/RTU</summary>
    public string OpcItemId     { get; set; }
    /// <summary>Тип данных OPC тега</summary>
    public System.Runtime.InteropServices.VarEnum OpcDataType { get; set; }
}

/// <summary>
/// Конфигурация соединения Siemens S7.
/// Хранит параметры подключения и список конфигурируемых тегов.
/// Источник передаётся через ISourceConfiguration адаптера.
/// </summary>
public class SiemensConnection
{
    /// <summary>Флаг активности опроса — выставляется рантаймом драйвера</summary>
    public volatile bool IsConnectedRuntime;
    /// <summary>
    /// Host, Port, Rack and Slot together form Name. For example, Host "plc1", Port 102, Rack 0,
    /// Slot 1 gives "plc1:102 [rack=0, slot=1]".
    /// </summary>
    public string Host       { get; set; }  // IP контроллера
    /// <summary>
    /// There is no initializer, so an omitted port is 0, not 102. The standard port is only a
    /// comment and is never applied automatically.
    /// </summary>
    public int    Port       { get; set; }  // TCP порт (стандартный: 102)
    public int    Rack       { get; set; }  // Номер рэка (всегда 0 для S7-1200/1500)
    /// <summary>
    /// Valid Rack and Slot values depend on CpuType, so these three must be changed together when
    /// switching the controller family.
    /// </summary>
    public int    Slot       { get; set; }  // Номер слота (1 для S7-1200, 1–3 для S7-1500)
    public CpuType CpuType   { get; set; }  // Тип CPU: S7200, S7300, S71200, S71500, ...
    /// <summary>
    /// This is the connection-level interval. Each SiemensTagEntry also has its own PollIntervalMs,
    /// where 0 means no interval, and the same 0 default applies here when the value is omitted.
    /// </summary>
    public int    PollIntervalMs { get; set; }/// <summary>Уникальный идентификатор экземпляра соединения</summary>
    /// <summary>
    /// Name, which is used for logging, does not include InstanceName. Two connections with the
    /// same host, port, rack and slot therefore log under the same text even when their instance
    /// names differ.
    /// </summary>
    public string InstanceName { get; set; }

        /// <summary>Tags for this connection</summary>
    public System.Collections.Generic.List<SiemensTagEntry> Tags { get; set; } = new();

    /// <summary>Имя для логирования</summary>
    public string Name => $"{Host}:{Port} [rack={Rack}, slot={Slot}]";
}

/// <summary>
/// Конфигурация одного тега Siemens S7.
///
/// Адрес и способ чтения задаётся в терминах области памяти контроллера,
/// номера DB-блока, смещения и длины.
/// </summary>
public class SiemensTagEntry
{
    /// <summary>Имя тега в OPC-адресном пространстве S7</summary>
    public string OpcItemId      { get; set; }

    /// <summary>Область памяти контроллера</summary>
    public SiemensArea Area      { get; set; }

    /// <summary>Номер DB-блока. -1 = без DB (битовая область)</summary>
    public int DbNumber          { get; set; }

    /// <summary>Смещение начала данных (байты): 0, 4, 8</summary>
    public int StartByte         { get; set; }
    /// <summary>Номер бита (0-7) для битовых областей. -1 = не битовый.</summary>
    public int BitNumber        { get; set; } = -1;

    /// <summary>Тип данных: Bool, Byte, Int, Dword, Real, String</summary>
    public string DataType       { get; set; }

    /// <summary>Уровень доступа: bit0=Read, bit1=Write.</summary>
    public int AccessRights     { get; set; } = 1; // 1 = только чтение

    /// <summary>Интервал опроса в миллисекундах. 0 = без интервала.</summary>
    public int PollIntervalMs   { get; set; } = 0;

    /// <summary>Длина строки (для DataType=String).</summary>
    public int StringLength      { get; set; } = 0;
    /// <summary>Множитель масштабирования: value × Scale → сохраняется.
    /// 1.00 = не применяется.</summary>
    public double Scale          { get; set; } = 1.00;

    // ── Симуляция ───────────────────────────────────────────────────────────
    /// <summary>
    /// Если true — тег генерится без подключения к контроллеру.
    /// Используется для тестирования без PLC в сети.
    /// </summary>
    public bool IsSimulated      { get; set; } = false;

    /// <summary>Начальное значение для симуляции в текстовом виде.</summary>
    public string InitialValue    { get; set; }

    /// <summary>Вспомогательный множитель SCALEOFFSET.</summary>
    public double ScaleOffset     { get; set; }
}

/// <summary>
/// Конфигурация одного HTTP/REST/JSON тега.
/// Драйвер выполняет GET запрос к Url, извлекает строку по JsonPath (если задан)
/// и публикует значение в адресном пространстве.
/// </summary>
public class HttpTagEntry
{
    /// <summary>
    /// Путь из JSON-документа до нужного значения.
    /// Формат: "$.rows[0].value" → json.rows[0].value
    /// Пусто = брать весь контент документа как строку.
    /// </summary>
    public string JsonPath { get; set; } = "";

    /// <summary>URL для GET-запроса (LVAR1)</summary>
    public string Url      { get; set; }

    /// <summary>Имя тега в OPC-адресном пространстве LNAME</summary>
    public string OpcItemId { get; set; }

    /// <summary>
    /// Нативный тип данных OPC.
    /// VT_EMPTY=0 (авто), VT_BSTR=8, VT_R8=5, VT_R4=4, VT_I8=20, VT_I4=3, VT_I2=2, VT_UI2=18.
    /// </summary>
    public VarEnum OpcDataType { get; set; }
}
