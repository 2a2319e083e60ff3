/*
 * Supplies the MySQL or MariaDB parts of a relational archive target: opening a connection, the
 * DDL for the sample table, and the text of a setup script. Each member overrides a hook of the
 * base class.
 */
using System;
using MySqlConnector;

namespace DormeLor.Drivers.Output.Archive;

/// <summary>
/// MySQL / MariaDB výstupní target — uchovává samples v tabulce <c>{TableName}</c>
/// pod vlastním connection stringem.
/// </summary>
public sealed class MySqlArchiveTarget : RelationalArchiveTarget
{
    public MySqlArchiveTarget(ArchiveTargetConfig cfg) : base(cfg) { }

    public override string Kind => "mysql";

    public override string Description =>
        $"MySQL {Cfg.Host}:{Cfg.Port}/{Cfg.Database}{SshSuffix}";

    protected override System.Data.Common.DbConnection CreateConnection()
    {
        // A non-blank connection string wins, and the separate host, port and credential fields
        // are then ignored.
        if (!string.IsNullOrWhiteSpace(Cfg.ConnectionString))
            return new MySqlConnection(ResolvedConnectionString);

        // A port of zero or less falls back to 3306. A null user or password becomes an empty
        // string.
        var b = new MySqlConnectionStringBuilder
        {
            Server = EffectiveHost,
            Port = (uint)(EffectivePort > 0 ? EffectivePort : 3306),
            Database = Cfg.Database,
            UserID = Cfg.User ?? "",
            Password = Cfg.Password ?? "",
            ConnectionTimeout = 10,
        };
        return new MySqlConnection(b.ConnectionString);
    }

    /// <summary>
    /// DATETIME(3) keeps milliseconds, and the (opc_item_id, ts) index serves time-range reads of
    /// one item.
    /// </summary>
    protected override string CreateTableSql() => $@"
                CREATE TABLE IF NOT EXISTS {TableName} (
                    id          BIGINT AUTO_INCREMENT PRIMARY KEY,
                    tag_id      INT          NOT NULL,
                    opc_item_id VARCHAR(255) NOT NULL,
                    ts          DATETIME(3)  NOT NULL,
                    value_num   DOUBLE       NULL,
                    value_text  TEXT         NULL,
                    quality     INT          NULL,
                    INDEX idx_{TableName}_item_ts (opc_item_id, ts)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4";

    /// <summary>
    /// Backticks are doubled so the name stays one identifier, e.g. my`db gives USE `my``db`;.
    /// </summary>
    protected override string ScriptHeader() =>
        string.IsNullOrWhiteSpace(Cfg.Database)
            ? ""
            : "USE `" + Cfg.Database.Trim().Replace("`", "``") + "`;";

    /// <summary>
    /// Both lines are emitted commented out with a placeholder password. Single quotes in the user
    /// are doubled, e.g. a'b becomes 'a''b'.
    /// </summary>
    protected override string ScriptSetup(string user) =>
        "-- CREATE DATABASE IF NOT EXISTS `" + ScriptDbName.Replace("`", "``") +
        "` CHARACTER SET utf8mb4;" + Environment.NewLine +
        "-- CREATE USER '" + user.Replace("'", "''") + "'@'%' IDENTIFIED BY '<password>';";

    protected override string ScriptGrant(string user)
    {
        string db = ScriptDbName.Replace("`", "``");
        return $"GRANT SELECT, INSERT, DELETE ON `{db}`.`{TableName}` TO '{user.Replace("'", "''")}'@'%';";
    }
}
