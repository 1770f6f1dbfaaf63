/*
 * Supplies the shared vocabulary of a printing protocol: printer capability defaults, a print job
 * model, tag and operation code enums, and helpers that encode values as big-endian bytes. Most
 * capability lists are static ClearOnFirstAddList instances shared by the whole process. Each
 * starts with built-in defaults, and the first Add anywhere replaces them all. Job turns each
 * field into a freshly built IppAttribute whose value arrays come from Utility.ConvertToByte,
 * which uses EndianParser for integers and UTF-8 for strings. CreateAttributesDictionary must run
 * after the fields are set, because it snapshots the attributes at that moment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Ipp.Core.Helpers;

namespace Ipp.Core.Printers.Attributes {
    public static class PrinterFirmware {
        /// <summary>
        /// Each list holds five entries in matching order, so position links a name to its
        /// versions; an Add or Remove on one list that is not mirrored in the other two breaks that
        /// pairing.
        /// </summary>
        public static readonly ICollection<String> PrinterFirmwareName = ClearOnFirstAddList<string>.Create("TorleTecSafeQAP", "AirPrint", "IPP", "JPEG", "PDF");
        public static readonly ICollection<String> PrinterFirmwareStringVersion = ClearOnFirstAddList<string>.Create("6.0.0", "1.6", "2.0", "6.0", "1.7");
        /// <summary>
        /// These byte versions are the UTF-8 bytes of the bracketed text itself, not numeric
        /// values, so each array is as long as its string.
        /// </summary>
        public static readonly ICollection<byte[]> PrinterFirmwareVersion = ClearOnFirstAddList<byte[]>.Create(Encoding.UTF8.GetBytes("<060000>"), Encoding.UTF8.GetBytes("<0106>"), Encoding.UTF8.GetBytes("<0200>"), Encoding.UTF8.GetBytes("<0600>"), Encoding.UTF8.GetBytes("<0107>"));
    }
}
namespace Ipp.Core.Printers.Attributes {
    public class PrinterGeolocation {

        public static readonly String OutOfBand = "out-of-band";
    }
}
namespace Ipp.Core.Printers.Attributes {
    public static class PrinterIcons {
        /// <summary>
        /// Builds a new list on each call, so edits by one caller never reach another. Each entry
        /// is protocol, then "://", then host, then a fixed image path. Nothing checks the parts,
        /// and string concatenation turns a null part into an empty one.
        /// </summary>
        public static ICollection<String> GetPrinterIcons(String host, String protocol) {
            return ClearOnFirstAddList<String>.Create(protocol + "://"+ host +"/Images/icon48.png", protocol + "://" + host + "/Images/icon128.png", protocol + "://" + host + "/Images/icon512.png");
        }
    }
}
namespace Ipp.Core.Printers.Attributes {
    /// <summary>
    /// These values are instance fields, not static, so reading one needs a PrinterKind instance;
    /// each is readonly and fixed when the object is built.
    /// </summary>
    public class PrinterKind {

        public readonly String Disc = "disc";
        public readonly String Document = "document";
        public readonly String Label = "label";
        public readonly String LargeFormat = "large-format";
    }
}
namespace Ipp.Core.Printers.Attributes {
    public static class PrinterResolutions {
        /// <summary>
        /// Six square resolutions in rising order. Order matters because DefaultResolution and
        /// DefaultResolutionAsBytes both take the first entry, 150 by 150 dpi. The list is shared
        /// and clears on the first Add, so adding one resolution anywhere leaves only that one and
        /// makes it the default.
        /// </summary>
        public static readonly ICollection<Resolution> SupportedResolutions = ClearOnFirstAddList<Resolution>.Create(
            new Resolution(150, 150, Metric.Dpi),
            new Resolution(180, 180, Metric.Dpi),
            new Resolution(300, 300, Metric.Dpi),
            new Resolution(360, 360, Metric.Dpi),
            new Resolution(600, 600, Metric.Dpi),
            new Resolution(720, 720, Metric.Dpi)
            );

        /// <summary>
        /// First() throws InvalidOperationException if every entry has been removed from the shared
        /// list.
        /// </summary>
        public static Resolution DefaultResolution { get { return SupportedResolutions.First(); } }

        /// <summary>
        /// Encodes each resolution into its nine-byte form on every read; the result is a new list,
        /// so changing it does not touch SupportedResolutions.
        /// </summary>
        public static List<byte[]> SupportedResolutionsAsBytes {
            get {
                return
                    SupportedResolutions.Select(r => r.GetResolutionAsBytes()).ToList();
            }
        }

        public static byte[] DefaultResolutionAsBytes {
            get {
                return
                    SupportedResolutions.First().GetResolutionAsBytes();
            }
        }
    }
}
namespace Ipp.Core.Printers.Attributes {
    public class PrinterStateReasons {
    
        public static readonly String None = "none";
        public static readonly String Shutdown = "shutdown";
        public static readonly String ServerErrorBusy = "server-error-busy";
    }
}
namespace Ipp.Core.Printers.Attributes {
    /// <summary>
    /// Both tray strings are key=value pairs, each closed by a semicolon, the last one included.
    /// The output tray has no feed keys and uses remaining where the input tray uses level.
    /// </summary>
    public class PrinterTrays {
        //type of tray / feed index / cross feed index / capacity / level / status / name / stakingOrder / pagedelivery
        public readonly String InputTrayDefault = "type=other;mediafeed=33020;mediaxfeed=48260;maxcapacity=100;level=-3;status=5;name=auto;";
        public readonly String OutputTraydefault = "type=removableBin;maxcapacity=500;remaining=-3;status=5;name=auto;stackingorder=firstToLast;pagedelivery=faceDown;";
    }
}
namespace Ipp.Core.Printers.Attributes {
    public static class PrintQualitySupported {
        /// <summary>
        /// Shared and cleared on the first Add like the other capability lists, so adding one value
        /// drops all three defaults.
        /// </summary>
        public static readonly ICollection<Int32> Quality = ClearOnFirstAddList<Int32>.Create(3, 4, 5);
    }
}
namespace Ipp.Core.Printers.Attributes {
    public static class PrintScaling {
        public const String Auto = "auto";
        public const String AutoFit = "auto-fit";
        public const String Fill = "fill";
        public const String Fit = "fit";
        public const String None = "none";
        public const String NotSpecified = "not-specified";

        /// <summary>
        /// NotSpecified is defined above but left out, so this list never reports it as supported.
        /// </summary>
        public static readonly ICollection<String> ScalingSupported = ClearOnFirstAddList<String>.Create(
            Auto,
            AutoFit,
            Fill,
            Fit,
            None
            );
    }
}
namespace Ipp.Core.Printers.Attributes {
    /// <summary>
    /// A mutable value type: assignment and reads from a collection give independent copies, so
    /// setting Feed on a copy leaves the original unchanged.
    /// </summary>
    public struct Resolution {
        public Resolution(Int32 x, Int32 y, Metric metric)
            : this() {
            Feed = x;
            CrossFeed = y;
            Metric = metric;
        }

        public Int32 Feed { get; set; }
        public Int32 CrossFeed { get; set; }
        public Metric Metric { get; set; }

        /// <summary>
        /// Produces nine bytes: four big-endian bytes for Feed, four for CrossFeed and one byte
        /// holding the Metric enum value cast to byte. For 300 by 300 the first eight bytes are 00
        /// 00 01 2C 00 00 01 2C.
        /// </summary>
        public byte[] GetResolutionAsBytes() {
            return
                EndianParser.ConvertInt32ToBigEndian(Feed)
                    .Concat(EndianParser.ConvertInt32ToBigEndian(CrossFeed))
                    .Concat(new byte[] { (byte)Metric })
                    .ToArray();
        }

        public static Resolution GetResolutionFromBytes(byte[] array) {
            // Accepts longer arrays and ignores everything after index 8; null or shorter input
            // throws before any parsing.
            if (array == null || array.Length < 9) {
                throw new ArgumentException("Array does not have 9 bytes to parse IPP resolution");
            }
            return new Resolution {
                Feed = EndianParser.ParseInt32BigEndian(array, 0),
                CrossFeed = EndianParser.ParseInt32BigEndian(array, 4),
                Metric = GetMetric(array[8])
            };
        }

        /// <summary>
        /// Only 3 and 4 are recognized; every other byte, including 0, maps to Unknown rather than
        /// throwing.
        /// </summary>
        private static Metric GetMetric(byte value) {
            switch(value) {
            case 3:
                 return Attributes.Metric.Dpi;
            case 4:
                return Attributes.Metric.Dpc;
            default:
                return Attributes.Metric.Unknown;
            }
        }
    }
}
namespace Ipp.Core.Printers.Attributes {
    public class SidesSupported {
        public const String OneSided = "one-sided";
        public const String TwoSidedLongEdge = "two-sided-long-edge";
        public const String TwoSidedShortEdge = "two-sided-short-edge";

        /// <summary>
        /// Shared and cleared on the first Add; the constants above stay usable after the list is
        /// changed.
        /// </summary>
        public static readonly ICollection<string> Sides = ClearOnFirstAddList<string>.Create(
            OneSided,
            TwoSidedLongEdge,
            TwoSidedShortEdge
            );
    }
}
namespace Ipp.Core.Printers.Attributes {
    public class UriAuthenticationSupported {

        public readonly String Basic = "Basic";
    }
}
namespace Ipp.Core.Printers.Attributes {
    public class UriSecuritySupported {

        public readonly String Tls = "tls";
    }
}
namespace Ipp.Core.Jobs {
    using Ipp.Core.Jobs.Enums;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// Mutable job record: plain properties hold the state, the getters below turn each field into
    /// an IppAttribute on demand, and equality looks only at JobId and JobName.
    /// </summary>
    public sealed class Job {

        public DateTime JobCreationDateTime { get; set; }

        #region attributes

        public Int32 JobId { get; set; }

        public Guid JobGuid { get; set; }

        public String JobUri { get; set; }

        public String JobName { get; set; }

        public Int32 JobImpressions { get; set; }

        public Int32 JobImpressionsCompleted { get; set; }

        public String JobOriginatingUsername { get; set; }

        public JobState JobState { get; set; }

        public String JobStateReasons { get; set; }

        public Int32 TimeAtCreation { get; set; }

        public Int32 TimeAtProcessing { get; set; }

        public Int32 TimeAtCompleted { get; set; }

        public Int32 JobPrinterUpTime { get; set; }

        public String JobPrinterUri { get; set; }

        public String DocumentFormat { get; set; }

        public String OutputMode { get; set; }

        public Int32 Copies { get; set; }

        public String Duplex { get; set; }

        public String PrintColorMode { get; set; }

        /// <summary>
        /// Both ends of the range may be null, so an open range can be stored; PageRange has no
        /// attribute getter and is not put into Attributes.
        /// </summary>
        public Range PageRange { get; set; }

        /// <summary>
        /// Derived from JobGuid on every read using Guid's default hyphenated form of 32 hex
        /// digits, so it follows any later change to JobGuid.
        /// </summary>
        public String JobUuid {
            get {
                return String.Format("urn:uuid:{0}", JobGuid);
            }
        }

        public PageSize PageSize { get; set; }

        public String PrintScaling { get; set; }
        #endregion

        #region attributesGetters

        public IppAttribute PrintScalingAttribute {
            // Each getter builds a new IppAttribute from the current field value on every access.
            // A single string goes through the params String[] overload, so a null field reaches
            // Encoding.UTF8.GetBytes and throws ArgumentNullException.
            get { return new IppAttribute(IppTag.Keyword, "print-scaling", Utility.ConvertToByte(PrintScaling)); }
        }

        public IppAttribute JobIdAttribute {
            // An Int32 goes through the params Int32[] overload and becomes one four-byte
            // big-endian value; JobId 7 becomes 00 00 00 07.
            get { return new IppAttribute(IppTag.Integer, "job-id", Utility.ConvertToByte(JobId)); }
        }

        public IppAttribute JobUriAttribute {
            get { return new IppAttribute(IppTag.Uri, "job-uri", Utility.ConvertToByte(JobUri)); }
        }

        public IppAttribute JobNameAttribute {
            get { return new IppAttribute(IppTag.NameWithoutLanguage, "job-name", Utility.ConvertToByte(JobName)); }
        }

        public IppAttribute JobImpressionsAttribute {
            get { return new IppAttribute(IppTag.Integer, "job-impressions", Utility.ConvertToByte(JobImpressions)); }
        }

        public IppAttribute JobImpressionsCompletedAttribute {
            get { return new IppAttribute(IppTag.Integer, "job-impressions-completed", Utility.ConvertToByte(JobImpressionsCompleted)); }
        }

        public IppAttribute JobOriginatingUsernameAttribute {
            get { return new IppAttribute(IppTag.NameWithoutLanguage, "job-originating-user-name", Utility.ConvertToByte(JobOriginatingUsername)); }
        }

        public IppAttribute JobStateAttribute {
            // The enum is cast to Int32 first so the Int32 overload encodes it as four big-endian
            // bytes rather than taking some other overload.
            get { return new IppAttribute(IppTag.Enum, "job-state", Utility.ConvertToByte((Int32)JobState)); }
        }   

        public IppAttribute JobStateReasonsAttribute {
            get { return new IppAttribute(IppTag.Keyword, "job-state-reasons", Utility.ConvertToByte(JobStateReasons)); }
        }

        public IppAttribute TimeAtCreationAttribute {
            get { return new IppAttribute(IppTag.Integer, "time-at-creation", Utility.ConvertToByte(TimeAtCreation)); }
        }

        public IppAttribute TimeAtProcessingAttribute {
            get { return new IppAttribute(IppTag.Integer, "time-at-processing", Utility.ConvertToByte(TimeAtProcessing)); }
        }

        public IppAttribute TimeAtCompletedAttribute {
            get { return new IppAttribute(IppTag.Integer, "time-at-completed", Utility.ConvertToByte(TimeAtCompleted)); }
        }

        public IppAttribute JobPrinterUpTimeAttribute {
            get { return new IppAttribute(IppTag.Integer, "job-printer-up-time", Utility.ConvertToByte(JobPrinterUpTime)); }
        }

        public IppAttribute JobPrinterUriAttribute {
            get { return new IppAttribute(IppTag.Uri, "job-printer-uri", Utility.ConvertToByte(JobPrinterUri)); }
        }

        public IppAttribute DocumentFormatAttribute {
            get { return new IppAttribute(IppTag.MimeMediaType, "document-format", Utility.ConvertToByte(DocumentFormat)); }
        }

        public IppAttribute JobUuidAttribute {
            get {
                return new IppAttribute(IppTag.Uri, "job-uuid", Utility.ConvertToByte(JobUuid));
            }
        }

        public IppAttribute JobGuidAttribute {
            get {
                // Carries the same Guid as job-uuid, but as plain text without the urn:uuid:
                // prefix.
                return new IppAttribute(IppTag.TextWithoutLanguage, "job-guid", Utility.ConvertToByte(JobGuid.ToString()));
            }
        }

        #endregion

        #region attributesHolders

        public List<IppAttribute> Attributes { get; set; }

        /// <summary>
        /// Snapshots exactly thirteen attributes at call time; print-scaling, document-format,
        /// job-uuid and job-guid are not included. Fields changed later are not reflected until
        /// this is called again, and a null string in any included field makes the whole call
        /// throw.
        /// </summary>
        public void CreateAttributesDictionary() {
            Attributes = new List<IppAttribute> {
                JobIdAttribute,
                JobPrinterUriAttribute,
                JobImpressionsAttribute,
                JobImpressionsCompletedAttribute,
                JobNameAttribute,
                JobOriginatingUsernameAttribute,
                JobPrinterUpTimeAttribute,
                JobStateAttribute,
                JobStateReasonsAttribute,
                JobUriAttribute,
                TimeAtCompletedAttribute,
                TimeAtProcessingAttribute,
                TimeAtCreationAttribute
            };
        }

        #endregion

        #region initializationFlags

        /// <summary>
        /// Nullable so that an unset value can be told apart from an explicit false.
        /// </summary>
        public bool? IppAttributeFidelity { get; set; }
        public bool JobMandatoryAttributesSpecified { get; set; }
        #endregion

        #region Equals

        /// <summary>
        /// Reached only from the override below after its null and type checks, and Job is sealed,
        /// so other is never null here.
        /// </summary>
        private bool Equals(Job other) {
            return JobId == other.JobId && string.Equals(JobName, other.JobName);
        }

        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Compares exact runtime types; because Job is sealed this gives the same result as an
            // is check.
            if (obj.GetType() != GetType()) return false;
            return Equals((Job) obj);
        }

        public override int GetHashCode() {
            unchecked {
                // unchecked lets JobId * 397 wrap on overflow instead of throwing in a checked
                // build; JobId 2 with a null name hashes to 794. Both inputs are settable, so
                // changing JobId or JobName while the job is a hash set member or dictionary key
                // leaves it filed under the old hash.
                return (JobId * 397) ^ (JobName != null ? JobName.GetHashCode() : 0);
            }
        }

        #endregion
    }
}
namespace Ipp.Core.Jobs {
    /// <summary>
    /// Either end may be null; ToString prints a null end as empty brackets, giving for example
    /// First=[3], Last=[].
    /// </summary>
    public class Range {
        public readonly Int32? First;
        public readonly Int32? Last;

        public Range(Int32? first, Int32? last) {
            First = first;
            Last = last;
        }

        public override string ToString() {
            return String.Format("First=[{0}], Last=[{1}]", First, Last);
        }
    }
}
namespace Ipp.Core.Jobs.Enums {
    /// <summary>
    /// Static readonly rather than const, so these values cannot be used as switch case labels or
    /// attribute arguments; matching is by string value.
    /// </summary>
    public static class JobStateReasons {
        public static readonly String None = "none";
        public static readonly String JobIncoming = "job-incoming";
        public static readonly String JobDataInsufficient = "job-data-insufficient";
        public static readonly String DocumentAccessError = "document-access-error";
        public static readonly String DocumentFormatError = "document-format-error";
        public static readonly String SubmissionInterrupted = "submission-interrupted";
        public static readonly String JobOutgoing = "job-outgoing";
        public static readonly String JobHoldUntilSpecified = "job-hold-until-specified";
        public static readonly String QueuedInDevice = "queued-in-device";
        public static readonly String JobCompletedSuccessfully = "job-completed-successfully";
        public static readonly String JobCanceledByUser = "job-canceled-by-user";
        public static readonly String JobAbortedBySystem = "aborted-by-system";
    }
}
namespace Ipp.Core.Jobs.Attributes {
    /// <summary>
    /// Every read returns a new list, so callers may change what they get without affecting later
    /// reads; a JobState listed in neither group belongs to neither.
    /// </summary>
    public static class JobStatesGroups {
        public static System.Collections.Generic.IEnumerable<Ipp.Core.Jobs.Enums.JobState> CompletedStates {
            get {
                return new List<Enums.JobState>(){
                    Ipp.Core.Jobs.Enums.JobState.Aborted,
                    Ipp.Core.Jobs.Enums.JobState.Canceled,
                    Ipp.Core.Jobs.Enums.JobState.Completed
                };
            }
        }

        public static System.Collections.Generic.IEnumerable<Ipp.Core.Jobs.Enums.JobState> NotCompletedStates {
            get {
                return new List<Enums.JobState>(){
                    Ipp.Core.Jobs.Enums.JobState.Processing,
                    Ipp.Core.Jobs.Enums.JobState.ProcessingStopped,
                    Ipp.Core.Jobs.Enums.JobState.Pending,
                    Ipp.Core.Jobs.Enums.JobState.PendingHeld
                };
            }
        }
    }
}
namespace Ipp.Core.Jobs.Attributes {
    /// <summary>
    /// These are const, unlike the static readonly strings in JobStateReasons, so they are copied
    /// into callers at compile time and can serve as switch labels.
    /// </summary>
    public class PrintColorMode {
        public const String Auto = "auto";
        public const String AutoMonochrome = "auto-monochrome";
        public const String Monochrome = "monochrome";
        public const String Color = "color";
    }
}
namespace Ipp.Core.Helpers {
    /// <summary>
    /// Wraps a List seeded with default items; the first Add clears those defaults and later Adds
    /// append, so adding values replaces the defaults instead of extending them. Create(1, 2)
    /// followed by Add(5) and Add(6) leaves 5, 6.
    /// </summary>
    public class ClearOnFirstAddList<T> : ICollection<T> {
        private readonly IList<T> listImplementation;
        /// <summary>
        /// Nothing sets this back to true, so only the very first Add clears. Remove and Clear
        /// leave it alone, so after a Remove but before any Add, the next Add still empties the
        /// list.
        /// </summary>
        private bool firstAdd = true;

        private ClearOnFirstAddList(params T[] items) {
            // The params array is copied into a new List, so later changes to the caller's array
            // do not show up here.
            listImplementation = new List<T>(items);
        }

        public void Add(T item) {
            if(firstAdd) {
                Clear();
                firstAdd = false;
            }
            listImplementation.Add(item);
        }

        public void Clear() {
            listImplementation.Clear();
        }

        public bool Contains(T item) {
            return listImplementation.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex) {
            listImplementation.CopyTo(array, arrayIndex);
        }

        public bool Remove(T item) {
            return listImplementation.Remove(item);
        }

        public int Count {
            get { return listImplementation.Count; }
        }

        public bool IsReadOnly {
            // Forwards the wrapped List's answer, which is false, so callers treat the collection
            // as writable.
            get { return listImplementation.IsReadOnly; }
        }

        public IEnumerator<T> GetEnumerator() {
            return listImplementation.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return ((System.Collections.IEnumerable)listImplementation).GetEnumerator();
        }

        /// <summary>
        /// The only way to build an instance, since the constructor is private.
        /// </summary>
        public static ClearOnFirstAddList<T> Create(params T[] items) {
            return new ClearOnFirstAddList<T>(items);
        }
    }
}
namespace Ipp.Core.Helpers {
    /// <summary>
    /// Reverses bytes only on little-endian hosts, so results are big-endian on any platform. 600
    /// becomes 00 00 02 58, and parsing those four bytes gives 600 back.
    /// </summary>
    public static class EndianParser {

        public static Int32 ParseInt32BigEndian(byte[] array, Int32 startIndex) {
            // Checks only the upper bound; a negative startIndex passes this test, and Array.Copy
            // then throws ArgumentOutOfRangeException.
            if(array.Length < startIndex + 4) {
                throw new ArgumentException("array does not have 4 bytes from startIndex for Int32");
            }

            // Copies into a scratch array so that reversing never changes the caller's buffer.
            var bytes =  new byte[4];
            Array.Copy(array, startIndex, bytes, 0, 4);
            
            if(BitConverter.IsLittleEndian) {
                Array.Reverse(bytes);
            }

            return BitConverter.ToInt32(bytes, 0);
        }

        /// <summary>
        /// Same steps with two bytes; FF FE reads as 65534 here and as -2 in ParseShort16BigEndian
        /// below.
        /// </summary>
        public static UInt16 ParseUShort16BigEndian(byte[] array, Int32 startIndex) {
            if (array.Length < startIndex + 2) {
                throw new ArgumentException("array does not have 2 bytes from startIndex for UInt16");
            }

            var bytes = new byte[2];
            Array.Copy(array, startIndex, bytes, 0, 2);

            if (BitConverter.IsLittleEndian) {
                Array.Reverse(bytes);
            }

            return BitConverter.ToUInt16(bytes, 0);
        }

        public static Int16 ParseShort16BigEndian(byte[] array, Int32 startIndex) {
            if (array.Length < startIndex + 2) {
                throw new ArgumentException("array does not have 2 bytes from startIndex for UInt16");
            }

            var bytes = new byte[2];
            Array.Copy(array, startIndex, bytes, 0, 2);

            if (BitConverter.IsLittleEndian) {
                Array.Reverse(bytes);
            }

            return BitConverter.ToInt16(bytes, 0);
        }

        public static byte[] ConvertInt32ToBigEndian(Int32 number) {
            var result = BitConverter.GetBytes(number);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(result);
            return result;
        }

        /// <summary>
        /// Eight bytes; 1 becomes seven zero bytes followed by 01.
        /// </summary>
        public static byte[] ConvertInt64ToBigEndian(Int64 number) {
            var result = BitConverter.GetBytes(number);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(result);
            return result;
        }

        public static byte[] ConvertUInt32ToBigEndian(UInt32 number) {
            var result = BitConverter.GetBytes(number);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(result);
            return result;
        }

        /// <summary>
        /// Two bytes; an OperationId cast to Int16, such as 0x000B, comes out as 00 0B.
        /// </summary>
        public static byte[] ConvertShort16ToBigEndian(Int16 number) {
            var result = BitConverter.GetBytes(number);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(result);
            return result;
        }
    }
}
namespace Ipp.Core.Helpers {
    /// <summary>
    /// Nothing here ties Min to Max; Utility.ConvertToByte(RangeOfIntegers) throws when Min is
    /// greater than Max.
    /// </summary>
    public class RangeOfIntegers {
        public int Min { get; set; }

        public int Max { get; set; }
    }
}
namespace Ipp.Core.Helpers {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Stateless helpers. Most ConvertToByte overloads return byte[][], where each inner array is
    /// one encoded value of a possibly multi-valued attribute. The collection builders check their
    /// arguments before building an IppCollection.
    /// </summary>
    public static class Utility {
        /// <summary>
        /// Sets no Name on the result. The collection holds one attribute whose values are the
        /// given arrays, which may be an empty set.
        /// </summary>
        public static IppCollection CreateIppCollection(String attributeName, IppTag ippTag, params byte[][] values) {
            if (attributeName == null) {
                throw new ArgumentNullException("attributeName");
            }

            var result = new IppCollection {
                Attributes = new List<IppAttribute>() {
                    new IppAttribute(ippTag, attributeName, values)
                }
            };

            return result;
        }

        public static IppCollection CreateIppCollection(String collectionName, IList<IppCollection> innerCollections) {
            if (collectionName == null) {
                throw new ArgumentNullException("collectionName");
            }
            if (innerCollections == null) {
                throw new ArgumentNullException("innerCollections");
            }
            // Rejecting null elements up front keeps holes out of the list. The elements are then
            // added by reference, not cloned.
            if (innerCollections.Contains(null)) {
                throw new ArgumentException("innerCollection containes null element");
            }

            var result = new IppCollection {
                Name = collectionName
            };
            // AddRange relies on IppCollection starting with a non-null IppCollections list.
            result.IppCollections.AddRange(innerCollections);

            return result;
        }

        public static IppCollection CreateIppCollection(String collectionName, IppCollection collection) {
            if (collectionName == null) {
                throw new ArgumentNullException("collectionName");
            }
            if (collection == null) {
                throw new ArgumentNullException("collection");
            }

            // A collection initializer on IppCollections calls Add on the list the new object
            // already owns, so that list must exist before this runs.
            var result = new IppCollection {
                Name = collectionName,
                IppCollections = { collection }
            };

            return result;
        }

        /// <summary>
        /// Equal ends are allowed; 1 to 5 gives 00 00 00 01 00 00 00 05.
        /// </summary>
        public static byte[] ConvertRangeToByte(Int32 from, Int32 to) {
            if (from > to) {
                throw new ArgumentException(String.Format("from value can't be bigger than to value, from: {0}, to: {1}", from, to));
            }
            byte[] fromAsBytes = EndianParser.ConvertInt32ToBigEndian(from);
            byte[] toAsBytes = EndianParser.ConvertInt32ToBigEndian(to);
            byte[] result = fromAsBytes.Concat(toAsBytes).ToArray();
            return result;
        }

        public static Jobs.Range ConvertRangeFromByte(byte[] range) {
            if (range.Length != 8) {
                throw new ArgumentException(String.Format("Range byte array lenght has to be 8. Currently is: [{0}]", range.Length));
            }

            var from = EndianParser.ParseInt32BigEndian(range, 0);
            var to = EndianParser.ParseInt32BigEndian(range, 4);

            // Both ends are always set here, so this Range never has a null end; this path does
            // not check that from is at most to.
            var result = new Jobs.Range(from, to);
            return result;
        }

        public static byte[][] ConvertToByte(IList<String> values) {
            if (values == null) {
                throw new ArgumentNullException("values");
            }
  
            // Each string becomes its UTF-8 bytes with no terminator or length prefix; a null
            // element throws from Encoding.UTF8.GetBytes.
            var result = values.Select(v => Encoding.UTF8.GetBytes(v)).ToArray();
            return result;
        }

        public static byte[][] ConvertToByte(IEnumerable<String> values) {
            if(values == null) {
                throw new ArgumentNullException("values");
            }

            var result = values.Select(v => Encoding.UTF8.GetBytes(v)).ToArray();
            return result;
        }
        public static byte[][] ConvertToByte(IEnumerable<int> values) {
            // Builds the sequence into a list once, which makes overload resolution pick the
            // IList<Int32> version that does the encoding.
            return ConvertToByte(values.ToList());
        }

        public static byte[][] ConvertToByte(IList<Int32> values) {
            if(values == null) {
                throw new ArgumentNullException("values");
            }

            var result = values.Select(EndianParser.ConvertInt32ToBigEndian).ToArray();
            return result;
        }

        public static byte[][] ConvertToByte(IEnumerable<Int16> values) {
            if (values == null) {
                throw new ArgumentNullException("values");
            }

            var result = values.Select(EndianParser.ConvertShort16ToBigEndian).ToArray();
            return result;
        }

        public static byte[][] ConvertToByte(IList<byte[]> values) {
            if (values == null) {
                throw new ArgumentNullException("values");
            }
            // Copies only the outer array; the inner byte arrays are the same objects as in
            // values.
            var result = values.ToArray();
            return result;
        }

        public static byte[][] ConvertToByte(params String[] values) {
            // A single string argument lands here as a one-element array, which is how Job's
            // string getters build their values.
            return ConvertToByte(new List<String>(values));
        }

        public static byte[] ConvertToByte(RangeOfIntegers values) {
            return ConvertRangeToByte(values.Min, values.Max);
        }

        public static byte[][] ConvertToByte(params Int32[] values) {
            // This overload has no null check, so a null array throws from Select; a single Int32
            // yields one four-byte array.
            var result = values.Select(x => EndianParser.ConvertInt32ToBigEndian(x)).ToArray();
            return result;
        }

        /// <summary>
        /// Always one byte: 01 for true and 00 for false.
        /// </summary>
        public static byte[] ConvertToByte(Boolean expression) {
            if(expression) {
                return new byte[] { 0x01 };
            }

            return new byte[] {0x00};
        }

        public static IppCollection CopyCollectionChangeName(IppCollection source, String name) {
            if (source == null) {
                throw new ArgumentNullException("source");
            }
            if (name == null) {
                throw new ArgumentNullException("name");
            }

            // The new name is set on the object ShallowCopy returns rather than on source.
            var copy = source.ShallowCopy();
            copy.Name = name;
            return copy;
        }
    }
}
namespace Ipp.Core.Extensions {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;

    public static class StatusCodeExtensions {
        /// <summary>
        /// Built once per process and only read afterwards.
        /// </summary>
        private static readonly HashSet<StatusCode> successfulCodes = new HashSet<StatusCode>(){
            StatusCode.SuccessfulOk,
            StatusCode.SuccessfulOkButCancelSubscription,
            StatusCode.SuccessfulOkConflictingAttributes,
            StatusCode.SuccessfulOkEventsComplete,
            StatusCode.SuccessfulOkIgnoredNotifications,
            StatusCode.SuccessfulOkIgnoredOrSubstitutedAttributes,
            StatusCode.SuccessfulOkIgnoredSubscriptions,
            StatusCode.SuccessfulOkTooManyEvents
        };

        /// <summary>
        /// A membership test against the fixed set above; any other StatusCode value counts as not
        /// successful.
        /// </summary>
        public static bool IsSuccessful(this StatusCode statusCode) {
            return successfulCodes.Contains(statusCode);
        }
    }
}
namespace Ipp.Core {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;

    public interface IIppMessage {
        Byte VersionMinor { get; set; }

        Byte VersionMajor { get; set; }

        /// <summary>
        /// Both header fields are nullable because the protocol puts an operation id in a request
        /// header and a status code in a response header; each message sets the one that fits its
        /// direction.
        /// </summary>
        OperationId? OperationId { get; set; }    

        StatusCode? StatusCode { get; set; }

        Int32 RequestId { get; set; }

        Stream Data { get; set; }

        IppGroup OperationAttributes { get; set; }

        IppGroup PrinterAttributes { get; set; }

        IppGroup JobAttributes { get; set; }

        IppGroup UnsupportedAttributes { get; set; }

        /// <summary>
        /// Groups that can occur more than once in a message are kept as collections; the others
        /// are single IppGroup values.
        /// </summary>
        ICollection<IppGroup> SubscriptionAttributesList { get; set; }

        ICollection<IppGroup> EventNotificationAttributesList { get; set; }

        ICollection<IppGroup> JobAttributesList { get; set; }

        void AddAttribute(IppTag ippGroup, IppAttribute attribute);

        void ReplaceAttribute(IppTag ippGroup, IppAttribute attribute);

        void AddCollection(IppTag ippGroup, IppCollection collection);

        IppGroup GetIppGroup(IppTag ippGroup);

        ICollection<IppGroup> GetIppGroupList(IppTag ippGroup);

        Task Serialize(System.IO.Stream outputStream);

        Task<byte[]> Serialize(bool shouldIncludeData = true);
    }
}
namespace Ipp.Core {
    /// <summary>
    /// Backed by byte because each tag is written as a single byte. Values fall into ranges: below
    /// 0x10 they delimit attribute groups, 0x10 to 0x1F are out-of-band, 0x20 to 0x2F integer-like,
    /// 0x30 to 0x3F octet-string-like, and 0x40 upward character strings.
    /// </summary>
    public enum IppTag : byte {
        OperationAttributesTag = 0x01,
        JobAttributesTag = 0x02,
        EndOfAttributesTag = 0x03,
        PrinterAttributesTag = 0x04,
        UnsupportedAttributesTag = 0x05,
        SubscriptionAttributesTag = 0x06,
        EventNotificationAttributesTag = 0x07,
        ResourceAttributesTag = 0x08,
        DocumentAttributesTag = 0x09,
        /* out-of-band*/
        Unsupported = 0x10,
        Default = 0x11,
        Unknown = 0x12,
        NoValue = 0x13,
        NotSettable = 0x15,
        DeleteAttribute = 0x16,
        AdminDefine = 0x17,
        /* integer */
        Integer = 0x21,
        Boolean = 0x22,
        Enum = 0x23,
        OctetString = 0x30, /* octetString-with-unspecified-format */
        DateTime = 0x31,
        Resolution = 0x32,
        RangeOfInteger = 0x33,
        BegCollection = 0x34,
        TextWithLanguage = 0x35,
        NameWithLanguage = 0x36,
        EndCollection = 0x37,
        /* character-string */
        TextWithoutLanguage = 0x41,
        NameWithoutLanguage = 0x42,
        Keyword = 0x44,
        Uri = 0x45,
        UriScheme = 0x46, /* like uri but single OctetString value */
        Charset = 0x47,
        NaturalLanguage = 0x48,
        MimeMediaType = 0x49,
        MemberAttrName = 0x4a,

        /// <summary>
        /// Sits apart from the ranges above as the extension marker.
        /// </summary>
        Extension = 0x7F,
    }
}
namespace Ipp.Core {
    /// <summary>
    /// Int16 matches a two-byte field, which ConvertShort16ToBigEndian and ParseShort16BigEndian
    /// can write and read.
    /// </summary>
    public enum OperationId : Int16 {
        UnsupportedOperation = 0x00,
        PrintJob = 0x0002,
        PrintUri = 0x0003,
        ValidateJob = 0x0004,
        CreateJob = 0x0005,
        SendDocument = 0x0006,
        SendUri = 0x0007,
        CancelJob = 0x0008,
        GetJobAttributes = 0x0009,
        GetJobs = 0x000A,
        GetPrinterAttributes = 0x000B,
        HoldJob = 0x000C,
        ReleaseJob = 0x000D,
        RestartJob = 0x000E,
        /// <summary>
        /// 0x10 is the same value as 0x0010; the shorter spelling does not change it.
        /// </summary>
        PausePrinter = 0x10,
        ResumePrinter = 0x0011,
        PurgeJobs = 0x0012,
        SetPrinterAttributes = 0x0013,
        GetPrinterSupportedValues = 0x0015,
        CreatePrinterSubscriptions = 0x0016,
        GetSubscriptionAttributes = 0x0018,
        GetSubscriptions = 0x0019,
        RenewSubscription = 0x001A,
        CancelSubscription = 0x001B,
        GetNotifications = 0x001C,
        CancelMyJobs = 0x0039,
        CloseJob = 0x003B,
        IdentifyPrinter = 0x003C,
        /// <summary>
        /// 0x4002 lies in the range from 0x4000 upward that the protocol sets aside for vendor
        /// operations.
        /// </summary>
        CUPSGetPrinters = 0x4002,
        // client ↔ server side PWG communication
        UpdateActiveJobs = 0x0045,
        DeregisterOutputDevice = 0x0046,
        UpdateDocumentStatus = 0x0047,
        UpdateJobStatus = 0x0048,
        UpdateOutputDeviceAttributes = 0x0049,
        /// <summary>
        /// The members are not in numeric order; only the assigned values matter, so their order
        /// here has no effect.
        /// </summary>
        FetchJob = 0x0043,
        AcknowledgeJob = 0x0041,
        FetchDocument = 0x0042,
        AcknowledgeDocument = 0x003F
    }
}
