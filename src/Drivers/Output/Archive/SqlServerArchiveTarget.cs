/*
 * Supplies the SQL Server connection and table script for the shared relational archive base. A
 * configured connection string, with its tunnel tokens already substituted by the base, always
 * wins. Otherwise a builder combines the effective host and port, the database, mandatory
 * encryption, and either integrated or SQL login authentication. The script hooks add a USE
 * statement, a commented block for creating the database and login, and a grant of the rights that
 * writing, reading and purging need.
 */
using System;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace DormeLor.Drivers.Output.Archive
{
    /// <summary>
    /// Cíl MS SQL Server (stačí i SQL Server Express).
    /// </summary>
    public sealed class SqlServerArchiveTarget : RelationalArchiveTarget
    {
        public SqlServerArchiveTarget(ArchiveTargetConfig cfg) : base(cfg) { }

        public override string Kind => "mssql";
        public override string Description => $"MS SQL {Cfg.Host}:{Cfg.Port}/{Cfg.Database}{SshSuffix}";

        protected override DbConnection CreateConnection()
        {
            // Vlastní připojovací řetězec z nastavení má vždycky přednost.
            if (!string.IsNullOrWhiteSpace(Cfg.ConnectionString))
                return new SqlConnection(ResolvedConnectionString);

            var csb = new SqlConnectionStringBuilder
            {
                DataSource = EffectivePort > 0 && !EffectiveHost.Contains("\\")
                    ? $"{EffectiveHost},{EffectivePort}"        // port jen tehdy, nejde-li o název instance (SERVER\INSTANCE)
                    : EffectiveHost,
                InitialCatalog         = Cfg.Database,
                ConnectTimeout         = 10,
                // SQL Server bez certifikátu od důvěryhodné autority (typicky Express) nabízí vlastní
                // self-signed certifikát; bez TrustServerCertificate by TLS handshake selhal.
                // Šifrování spojení zůstává povinné.
                Encrypt                = SqlConnectionEncryptOption.Mandatory,
                TrustServerCertificate = true,
            };
            // A blank user selects integrated authentication, so the connection runs under the
            // process's Windows identity.
            if (string.IsNullOrWhiteSpace(Cfg.User))
                csb.IntegratedSecurity = true;
            else
            {
                csb.UserID   = Cfg.User;
                // A null password is sent as an empty string.
                csb.Password = Cfg.Password ?? "";
            }
            return new SqlConnection(csb.ConnectionString);
        }

        /// <summary>
        /// The semicolon between the two statements matters, because the base splits on it and runs
        /// each part separately. Each part checks whether its object already exists, so running the
        /// script again changes nothing.
        /// </summary>
        protected override string CreateTableSql() => $@"
                IF OBJECT_ID(N'{TableName}', N'U') IS NULL
                CREATE TABLE {TableName} (
                    id          BIGINT IDENTITY(1,1) PRIMARY KEY,
                    tag_id      INT           NOT NULL,
                    opc_item_id NVARCHAR(255) NOT NULL,
                    ts          DATETIME2(3)  NOT NULL,
                    value_num   FLOAT         NULL,
                    value_text  NVARCHAR(MAX) NULL,
                    quality     INT           NULL
                );
                IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'idx_{TableName}_item_ts' AND object_id = OBJECT_ID(N'{TableName}'))
                CREATE INDEX idx_{TableName}_item_ts ON {TableName}(opc_item_id, ts DESC)";

        /// <summary>
        /// Closing brackets in the database name are doubled for bracket quoting, and GO is placed
        /// on its own line to end the batch.
        /// </summary>
        protected override string ScriptHeader() =>
            !string.IsNullOrWhiteSpace(Cfg.Database) ? $"USE [{Cfg.Database.Trim().Replace("]", "]]")}];{Environment.NewLine}GO" : "";

        protected override string ScriptSetup(string user)
        {
            var db = $"[{ScriptDbName.Replace("]", "]]")}]";
            // Without a configured user, only the CREATE DATABASE step is suggested, since
            // integrated authentication needs no SQL login.
            if (string.IsNullOrWhiteSpace(Cfg.User))
                return $"-- CREATE DATABASE {db};{Environment.NewLine}-- GO";
            var login = $"[{user.Replace("]", "]]")}]";
            return string.Join(Environment.NewLine,
                $"-- CREATE DATABASE {db};",
                "-- GO",
                $"-- CREATE LOGIN {login} WITH PASSWORD = N'<password>', CHECK_POLICY = ON;   -- SQL Server authentication (mixed mode) must be enabled",
                "-- GO",
                $"-- USE {db};",
                $"-- CREATE USER {login} FOR LOGIN {login};",
                "-- GO");
        }

        /// <summary>
        /// The grant targets the dbo schema, and closing brackets in the user name are doubled.
        /// </summary>
        protected override string ScriptGrant(string user) => string.IsNullOrWhiteSpace(Cfg.User)
            ? $"GRANT SELECT, INSERT, DELETE ON dbo.{TableName} TO [DOMAIN\\service_account$];"
            : $"GRANT SELECT, INSERT, DELETE ON dbo.{TableName} TO [{user.Replace("]", "]]")}];";
    }
}
