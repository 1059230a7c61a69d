/*
 * Compares and aggregates the version numbers of versionable items. A selector picks which number
 * is used: current, name, creation or obsoleted-in version. Each comparison and aggregate exists
 * once per versionable interface. For types implementing more than one interface, such as IScript,
 * the selector's parameter type decides which overload applies.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace DB.Clases {
    public static class VersionableExtensions {
        /// <summary>
        /// Each selector getter returns a new lambda that reads one version property, for passing
        /// to the comparisons and aggregates below.
        /// </summary>
        public static Func<IExtendedVersionable, double> CreationVersionSelector {
            get { return (t) => t.CreationVersion; }
        }

        public static Func<IExtendedVersionable, double> NameVersionSelector {
            get { return (t) => t.NameVersion; }
        }

        public static Func<IVersionable, double> CurrentVersionSelector {
            get { return (t) => t.CurrentVersion; }
        }

        public static Func<IObsoletedVersionable, double> ObsoletedInVersionSelector {
            get { return (t) => t.ObsoletedInVersion; }
        }

        /// <summary>
        /// orEquals defaults to false, giving a strict test: with CurrentVersion 2.5 and version
        /// 2.5 the result is false, and it is true only when orEquals is true.
        /// </summary>
        public static bool VersionUpperThan(this IVersionable versionable, Func<IVersionable, double> selector, double version, bool orEquals = false) {
            return orEquals ? selector(versionable) >= version : selector(versionable) > version;
        }

        /// <summary>
        /// Unlike VersionUpperThan, orEquals has no default here, so every call must state whether
        /// equality counts.
        /// </summary>
        public static bool VersionLowerThan(this IVersionable versionable, Func<IVersionable, double> selector, double version, bool orEquals) {
            return orEquals ? selector(versionable) <= version : selector(versionable) < version;
        }

        /// <summary>
        /// Same comparison for the name or creation version; pass NameVersionSelector or
        /// CreationVersionSelector.
        /// </summary>
        public static bool VersionUpperThan(this IExtendedVersionable extendedVersionable, Func<IExtendedVersionable, double> selector, double version, bool orEquals = false) {
            return orEquals ? selector(extendedVersionable) >= version : selector(extendedVersionable) > version;
        }

        public static bool VersionLowerThan(this IExtendedVersionable extendedVersionable, Func<IExtendedVersionable, double> selector, double version, bool orEquals) {
            return orEquals ? selector(extendedVersionable) <= version : selector(extendedVersionable) < version;
        }

        public static bool VersionUpperThan(this IObsoletedVersionable obsoletedVersionable, Func<IObsoletedVersionable, double> selector, double version, bool orEquals = false) {
            return orEquals ? selector(obsoletedVersionable) >= version : selector(obsoletedVersionable) > version;
        }

        public static bool VersionLowerThan(this IObsoletedVersionable obsoletedVersionable, Func<IObsoletedVersionable, double> selector, double version, bool orEquals) {
            return orEquals ? selector(obsoletedVersionable) <= version : selector(obsoletedVersionable) < version;
        }

        /// <summary>
        /// Delegates to Enumerable.Max, which throws InvalidOperationException on an empty
        /// sequence; the same holds for MinVersion and the other overloads below.
        /// </summary>
        public static double MaxVersion(this IEnumerable<IVersionable> versionables, Func<IVersionable, double> selector) {
            return versionables.Max(selector);
        }

        public static double MinVersion(this IEnumerable<IVersionable> versionables, Func<IVersionable, double> selector) {
            return versionables.Min(selector);
        }

        public static double MaxVersion(this IEnumerable<IExtendedVersionable> extendedVersionables, Func<IExtendedVersionable, double> selector) {
            return extendedVersionables.Max(selector);
        }

        public static double MinVersion(this IEnumerable<IExtendedVersionable> extendedVersionables, Func<IExtendedVersionable, double> selector) {
            return extendedVersionables.Min(selector);
        }

        public static double MaxVersion(this IEnumerable<IObsoletedVersionable> obsoletedVersionables, Func<IObsoletedVersionable, double> selector) {
            return obsoletedVersionables.Max(selector);
        }

        public static double MinVersion(this IEnumerable<IObsoletedVersionable> obsoletedVersionables, Func<IObsoletedVersionable, double> selector) {
            return obsoletedVersionables.Min(selector);
        }
    }
}
