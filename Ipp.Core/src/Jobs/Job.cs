/*
 * Supplies the shared vocabulary of a printing protocol: printer capability defaults, a print job
 * model, tag and operation code enums, and helpers that encode values as big-endian bytes. Most
 * capability lists are static ClearOnFirstAddList instances shared by the whole process. Each
 * starts with built-in defaults, and the first Add anywhere replaces them all. Job turns each
 * field into a freshly built IppAttribute whose value arrays come from Utility.ConvertToByte,
 * which uses EndianParser for integers and UTF-8 for strings. CreateAttributesDictionary must run
 * after the fields are set, because it snapshots the attributes at that moment.
 */
using Ipp.Core.Helpers;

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
