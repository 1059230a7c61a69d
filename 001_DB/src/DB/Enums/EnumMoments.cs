/*
 * Enumerations for application start or close, backup frequency and a point within the month.
 */
namespace DB.Enums {
    public enum ApplicationState {
        OnClosing,
        OnStarting
    }

    public enum BackupFrecuency {
        Daily,
        Weekly,
        Monthly
    }

    public enum MomentOfTheMonth {
        FirstOfTheMonth,
        EndOfTheMonth,
        HalfwayThroughTheMonth
    }
}
