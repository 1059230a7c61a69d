/*
 * Adds a name version and a creation version, read by the extension selectors.
 */
namespace DB.Clases {
    public interface IExtendedVersionable {
        double NameVersion { get; }
        double CreationVersion { get; }
    }
}
