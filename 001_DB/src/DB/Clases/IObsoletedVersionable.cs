/*
 * Marks an item as obsolete and records the version in which it became so.
 */
namespace DB.Clases {
    public interface IObsoletedVersionable {
        double ObsoletedInVersion { get; set; }
        bool IsObsolete { get; set; }
    }
}
