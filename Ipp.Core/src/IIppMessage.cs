using System.IO;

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
