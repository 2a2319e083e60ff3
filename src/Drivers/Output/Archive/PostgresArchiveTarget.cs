/*
 * Supplies the PostgreSQL parts of a relational archive target: opening a connection through
 * Npgsql, the table and index DDL, the text of a setup script, and how timestamps are bound. Each
 * member overrides a hook of the base class.
 */
using System;
using System.Data.Common;
using Npgsql;

namespace DormeLor.Drivers.Output.Archive;

/// <summary>
/// PostgreSQL výstupní target — uchovává samples v tabulce <c>{TableName}</c>
/// pod vlastním connection stringem.
/// </summary>
public sealed class PostgresArchiveTarget : RelationalArchiveTarget
{
    public PostgresArchiveTarget(ArchiveTargetConfig cfg) : base(cfg) { }

    public override string Kind => "postgres";

    public override string Description =>
        $"PostgreSQL {Cfg.Host}:{Cfg.Port}/{Cfg.Database}{SshSuffix}";

    protected override DbConnection CreateConnection()
    {
        if (!string.IsNullOrWhiteSpace(Cfg.ConnectionString))
            return new NpgsqlConnection(ResolvedConnectionString);

        // A port of zero or less falls back to 5432. Timeout is the connect timeout in seconds.
        var b = new NpgsqlConnectionStringBuilder
        {
            Host = EffectiveHost,
            Port = EffectivePort > 0 ? EffectivePort : 5432,
            Database = Cfg.Database,
            Username = Cfg.User ?? "",
            Password = Cfg.Password ?? "",
            Timeout = 10,
        };
        return new NpgsqlConnection(b.ConnectionString);
    }

    /// <summary>
    /// The index stores ts descending, so reads of one item's newest samples come off its front.
    /// </summary>
    protected override string CreateTableSql() => $@"
                CREATE TABLE IF NOT EXISTS {TableName} (
                    id          BIGSERIAL PRIMARY KEY,
                    tag_id      INTEGER          NOT NULL,
                    opc_item_id VARCHAR(255)     NOT NULL,
                    ts          TIMESTAMPTZ      NOT NULL,
                    value_num   DOUBLE PRECISION NULL,
                    value_text  TEXT             NULL,
                    quality     INTEGER          NULL
                );
                CREATE INDEX IF NOT EXISTS idx_{TableName}_item_ts ON {TableName}(opc_item_id, ts DESC)";

    /// <summary>
    /// PostgreSQL has no USE statement, so the header can only tell the reader to switch databases
    /// in psql.
    /// </summary>
    protected override string ScriptHeader() =>
        string.IsNullOrWhiteSpace(Cfg.Database)
            ? ""
            : "-- Connect to the database " + Cfg.Database.Trim() + " first (psql: \\c " + Cfg.Database.Trim() + ").";

    protected override string ScriptSetup(string user)
    {
        // Double quotes in the role name are doubled inside a quoted identifier, e.g. a"b becomes
        // "a""b".
        string quoted = "\"" + user.Replace("\"", "\"\"") + "\"";
        return "-- CREATE ROLE " + quoted + " LOGIN PASSWORD '<password>';" +
               Environment.NewLine +
               "-- CREATE DATABASE \"" + ScriptDbName.Replace("\"", "\"\"") + "\";";
    }

    protected override string ScriptGrant(string user)
    {
        // Unquoted identifiers fold to lower case in PostgreSQL, so the grant and the sequence
        // name use the folded table name.
        string tbl = TableName.ToLowerInvariant();
        string quoted = "\"" + user.Replace("\"", "\"\"") + "\"";
        // The BIGSERIAL id draws from the {table}_id_seq sequence. Without USAGE on it, INSERT
        // fails even with the table grant.
        return $"GRANT SELECT, INSERT, DELETE ON {tbl} TO {quoted};" + Environment.NewLine +
               $"GRANT USAGE ON SEQUENCE {tbl}_id_seq TO {quoted};";
    }

    /// <summary>
    /// SpecifyKind relabels the value as UTC without shifting its ticks, which Npgsql expects for a
    /// timestamptz parameter.
    /// </summary>
    protected override object TimestampParam(DateTime utc) =>
        DateTime.SpecifyKind(utc, DateTimeKind.Utc);
}
