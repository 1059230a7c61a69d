/*
 * Declares the shared vocabulary of the database layer. It holds enumerations for server kinds,
 * column types, data groups, backup progress, authentication modes and field checks, plus a struct
 * pairing a version with a company id. It also declares delegate signatures for per-company update
 * and default-insert steps, settings loading and update progress events.
 */
using System;
using System.Collections.Generic;


namespace BD {
    #region Enumerados

    /// <summary>
    /// Enum members take implicit values from 0 in declaration order, so inserting or reordering
    /// members here or below changes the number of every later member.
    /// </summary>
    public enum DbRowState {
        ToDelete,
        ToUpdate
    }

    public enum ServerType {
        SqlServer,
        Oracle,
        MySql,
        Access,
        Xml,
        SQLite,
        PostgreSQL
    }

    public enum DbType {
        Text,
        LongText,
        Binary,
        TinyInt,
        SmallInt,
        Int,
        BigInt,
        Float,
        Autonumeric,
        Decimal
    };

    public enum DbGroup {
        Employees,
        Centre,
        Department,
        AttenandancePunches,
        AccessPunches,
        Events,
        ReportTemplates,
        Terminals,
        Calendars,
        Workdays,
        Closure,
        Petitions,
        Payroll,
        Profiles,
        Visitors,
        Logs,
        System,
        None,
        AttendancePhotos,
        Settings,
        Errors,
        Fundae
    }

    public enum BackupState {
        Table,
        Finished,
        Company,
        Group
    }

    public enum AuthentificationSystem {
        DatabaseLogin,
        TrustedConnection,
        NoTNS,
        TNS
    }

    public enum FieldExist {
        Exist,
        NotExist,
        Error
    }

    public struct UpdateTableArguments {
        public Double CurrentVerion;
        public String CompanyId;
    }

    /// <summary>
    /// Update and default-insert steps receive the company id and a transaction object and report
    /// success as a Boolean; the NS variants below take NSIDB instead of IDB.
    /// </summary>
    public delegate Boolean UpdateMethod(String companyId, IDB transaction);
    public delegate Boolean InsertDefaults(String companyId, IDB transaction);
    public delegate Boolean NSInsertDefaults(String companyId, NSIDB transaction);
    public delegate Boolean NSUpdateMethod(String companyId, NSIDB transaction);
    public delegate IEnumerable<DbSettings> LoadSettings();
    public delegate void UpdateDatabaseProgressHandler(object sender, UpdateDatabaseProgressEventArgs e);
    public delegate void UpdateDatabaseFinishedHandler(object sender, EventArgs e);

    #endregion
}
