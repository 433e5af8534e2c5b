using System;
using System.Reflection;
using PureHDF;

namespace GURU.Core.IO
{
    /// <summary>
    /// Helpers over PureHDF 2.2.0, which refuses to read big-endian numbers and exposes no byte order.
    /// The byte order and raw attribute bytes are taken from PureHDF's internal native objects
    /// (NativeDataType._dataType.BitField.ByteOrder, NativeAttribute.Message.InputData).
    /// </summary>
    public static class PureHDFText
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>Fixed-length string attribute as strings (one per element), padding removed.</summary>
        public static string[] ReadFixedStrings(IH5Attribute attr)
        {
            return attr.Read<string[]>();
        }

        /// <summary>True when a fixed- or floating-point type is stored big-endian.</summary>
        public static bool IsBigEndian(IH5DataType type)
        {
            object message = type.GetType().GetField("_dataType", Members)?.GetValue(type);
            object bitField = message?.GetType().GetProperty("BitField", Members)?.GetValue(message);
            object order = bitField?.GetType().GetProperty("ByteOrder", Members)?.GetValue(bitField);
            return order != null && order.ToString() == "BigEndian";
        }

        /// <summary>The attribute's stored bytes, undecoded; null when they cannot be reached.</summary>
        public static byte[] RawAttributeBytes(IH5Attribute attr)
        {
            object message = attr.GetType().GetProperty("Message", Members)?.GetValue(attr);
            object data = message?.GetType().GetProperty("InputData", Members)?.GetValue(message);
            return data is Memory<byte> bytes ? bytes.ToArray() : null;
        }

        /// <summary>The dataset's bytes in file order (PureHDF reads byte[] without conversion).</summary>
        public static byte[] RawDatasetBytes(IH5Dataset ds)
        {
            return ds.Read<byte[]>();
        }
    }
}
