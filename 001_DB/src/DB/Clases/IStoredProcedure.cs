/*
 * A versioned, obsoletable stored procedure that is dropped or recreated per company.
 */
using BD;

namespace DB.Clases {
    public interface IStoredProcedure : IVersionable, IObsoletedVersionable {
        bool DropStoredProcedure(IDB transaction, string companyID);
        bool CreateOrUpdateStoredProcedure(IDB transaction, string companyID);
    }
}
