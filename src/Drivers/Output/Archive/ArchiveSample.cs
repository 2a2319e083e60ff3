/*
 * Plain data holder for one archived tag reading: identifiers, UTC timestamp, numeric or text
 * value, quality and data type.
 */
using System;

namespace DormeLor.Drivers.Output.Archive
{
    /// <summary>Одна историческая выборка OPC-тега.</summary>
    public sealed class ArchiveSample
    {
        public int      TagId;
        public string   OpcItemId;
        public DateTime TimestampUtc;
        public double?  NumericValue;
        public string?  TextValue;
        public int      Quality;
        public string   DataType;
    }
}
