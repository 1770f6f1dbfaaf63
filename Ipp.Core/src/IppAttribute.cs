/*
 * Holds one IPP attribute as a tag, a name and a list of raw byte values, and renders it as
 * indented text. ToString passes each value to GetAttributeValueString, which chooses a decoding
 * from the tag: UTF-8 for string tags, a single byte for booleans, and big-endian 32-bit integers
 * for integers, enums and ranges. Equality and hashing look only at the name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Ipp.Core.Helpers;

namespace Ipp.Core
{
    public class IppAttribute
    {
        public IppAttribute()
        {
            Values = new List<byte[]>();
        }


        public IppAttribute(IppTag tag, string name, params byte[][] values)
        {
            Tag = tag;
            Name = name;
            Values = new List<byte[]>();
            // A null params array leaves Values as an empty list rather than null.
            if (values != null) Values.AddRange(values);
        }

        /// <summary>
        /// The caller's list is stored as is, not copied, so later changes to it show up in Values.
        /// </summary>
        public IppAttribute(IppTag tag, string name, List<byte[]> values)
        {
            Tag = tag;
            Name = name;
            Values = values;
        }

        public IppTag Tag { get; set; }
        public string Name { get; set; }
        public List<byte[]> Values { get; set; }

        public override string ToString()
        {
            return ToString(0);
        }

        /// <summary>
        /// Each value goes on its own line. Every value after the first gets the indent plus one
        /// extra tab. A value that fails to decode, such as an empty array under a Boolean tag, is
        /// printed with its length instead.
        /// </summary>
        public string ToString(int indent)
        {
            var nl = Environment.NewLine;
            var tabs = new string('\t', indent);
            var s = new StringBuilder();
            s.Append(string.Format("{0}{1} : {2}{3}", tabs, "Tag", Tag, nl));
            s.Append(tabs + "Name : " + Name + nl);
            s.Append(tabs + "Values: ");
            var first = true;
            foreach (var value in Values)
            {
                string val;
                try
                {
                    val = GetAttributeValueString(value);
                }
                catch (Exception)
                {
                    val = string.Format("Unknown Value, value length = {0}", value.Length);
                }

                if (first)
                    first = false;
                else
                    s.Append(tabs).Append('\t');
                s.Append(val).Append(nl);
            }

            return s.ToString();
        }

        private string GetAttributeValueString(byte[] value)
        {
            // String tags are checked before the switch, so Unknown and OctetString values are
            // shown as UTF-8 text, not as "unknown value".
            if (IsString(Tag)) return Encoding.UTF8.GetString(value);

            switch (Tag)
            {
                case IppTag.Boolean:
                    // Only the exact byte 0x01 reads as true. Any other first byte, for example
                    // 0x02, prints "false".
                    return value[0] == 0x01 ? "true" : "false";
                case IppTag.Integer:
                case IppTag.Enum:
                    return EndianParser.ParseInt32BigEndian(value, 0).ToString();
                // A range holds two 4-byte big-endian integers, with the lower bound at offset 0
                // and the upper bound at offset 4. For example, bytes 00 00 00 01 00 00 00 64
                // print "1 - 100".
                case IppTag.RangeOfInteger:
                    return string.Format("{0} - {1}", EndianParser.ParseInt32BigEndian(value, 0),
                        EndianParser.ParseInt32BigEndian(value, 4));
                default:
                    return "unknown value: " + Encoding.UTF8.GetString(value);
            }
        }

        public static bool IsString(IppTag tag)
        {
            switch (tag)
            {
                case IppTag.Unknown:
                case IppTag.OctetString:
                case IppTag.TextWithoutLanguage:
                case IppTag.NameWithoutLanguage:
                case IppTag.Keyword:
                case IppTag.Uri:
                case IppTag.Charset:
                case IppTag.NaturalLanguage:
                case IppTag.MimeMediaType:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Two attributes with the same name are equal even if their tags or values differ.
        /// Hash-based collections therefore treat them as duplicates.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is IppAttribute attr && Name == attr.Name;
        }

        /// <summary>
        /// The hash depends only on Name, which keeps it consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }
    }
}
