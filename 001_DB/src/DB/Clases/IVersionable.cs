/*
 * Base version contract: a single current version number, read and written.
 */
namespace DB.Clases {
    public interface IVersionable {
        double CurrentVersion { get; set; }
    }
}
