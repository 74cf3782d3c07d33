/*
 * Describes a schema file and orders schemas by hardware part number, then by firmware version,
 * using ordinal string comparison. FilePath and Description take no part in equality, ordering or
 * hashing, so two files with the same part number and version compare equal. The operators go
 * through Compare and Equals, which accept null on either side.
 */
using System;

namespace Sld4Configurator
{
    public class SchemaInfo : IComparable<SchemaInfo> {
        /// <summary>
        /// Two null references compare as 0, and null on the left sorts below any instance, so
        /// Compare(null, x) gives -1.
        /// </summary>
        public static Int32 Compare(SchemaInfo left, SchemaInfo right) {
            if (Object.ReferenceEquals(left, right))
                return 0;
            else if (Object.ReferenceEquals(left, null))
                return -1;
            else
                return left.CompareTo(right);
        }

        public static Boolean operator==(SchemaInfo left, SchemaInfo right) {
            return Object.ReferenceEquals(left, null)
                ? Object.ReferenceEquals(right, null)
                : left.Equals(right);
        }
        public static Boolean operator !=(SchemaInfo left, SchemaInfo right) {
            return !(left == right);
        }
        public static Boolean operator <(SchemaInfo left, SchemaInfo right) {
            return (Compare(left, right) < 0);
        }
        public static Boolean operator >(SchemaInfo left, SchemaInfo right) {
            return (Compare(left, right) > 0);
        }

        public String FilePath { get; set; }

        public String HardwarePartNumber { get; set; }
        public String FirmwareVersion { get; set; }
        public String Description { get; set; }

        #region IComparable<SchemaInfo> Members
        /// <summary>
        /// The comparison is ordinal, not numeric: with equal part numbers, version "1.10" sorts
        /// before "1.9" because '1' is less than '9'. A null field sorts below any string.
        /// </summary>
        public Int32 CompareTo(SchemaInfo other) {
            // This uses the overloaded ==, which ends in Equals(null) returning false for a
            // non-null argument, so it does not recurse back into CompareTo.
            if (other == null)
                return 1;

            Int32 partNumberResult
                = String.Compare(this.HardwarePartNumber, other.HardwarePartNumber,
                                    StringComparison.Ordinal);

            return (partNumberResult == 0)
                ? String.Compare(this.FirmwareVersion, other.FirmwareVersion,
                                    StringComparison.Ordinal)
                : partNumberResult;
        }
        #endregion

        #region object override methods
        /// <summary>
        /// Returns false for null or for any object that is not a SchemaInfo.
        /// </summary>
        public override Boolean Equals(Object obj) {
            return (Object.ReferenceEquals(obj as SchemaInfo, null))
                ? false : (CompareTo(obj as SchemaInfo) == 0);
        }
        public override Int32 GetHashCode() {
            // Built from the same two fields Equals compares, so equal schemas share a hash code.
            return (HardwarePartNumber ?? String.Empty).GetHashCode()
                ^ (FirmwareVersion ?? String.Empty).GetHashCode();
        }
        #endregion
    }
}
