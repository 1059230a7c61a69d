/*
 * A versioned, obsoletable script that is dropped or recreated per company.
 */
using BD;

namespace DB.Clases {
    public interface IScript : IVersionable, IObsoletedVersionable {
        bool DropScript(IDB transaction, string companyID);
        bool CreateOrUpdateScript(IDB transaction, string companyID);
    }
}
