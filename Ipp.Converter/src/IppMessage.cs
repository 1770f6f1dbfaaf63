namespace Ipp.Converter
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using Core;

    /// <summary>
    /// Represents an Internet Printing Protocol (IPP) message.
    /// IPP is defined by the Request For Comments (RFC) 2910/2911: https://www.ietf.org/rfc/rfc2910.txt
    /// 
    /// Message has following structure:
    /// +------------------+
    /// |    HEADER        |
    /// +------------------+
    /// | Operation Group  |
    /// +------------------+
    /// | Job Group        |
    /// +------------------+
    /// | Printer Group    |
    /// +------------------+
    ///    ... more groups
    /// +------------------+
    /// | Document content | // (binary data)
    /// +------------------+
    /// </summary>
    public class IppMessage : IIppMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IppMessage" /> class.
        /// </summary>
        public IppMessage()
        {
            this.IppGroups = new Dictionary<IppTag, IppGroup>();
            this.IppGroupLists = new Dictionary<IppTag, ICollection<IppGroup>>();
        }

        /// <summary>
        /// Gets the list of "regular" IPP groups.
        /// </summary>
        public Dictionary<IppTag, IppGroup> IppGroups { get; }

        /// <summary>
        /// Gets the list of groups of a type, which can occur multiple times in a single message.
        /// </summary>
        public Dictionary<IppTag, ICollection<IppGroup>> IppGroupLists { get; }

#pragma warning disable CA1720 // Identifier contains type name - this is to keep api intact, major place for breaking changes
        /// <summary>
        /// Gets or sets the minor version number of IPP.
        /// </summary>
        public byte VersionMinor { get; set; }

        /// <summary>
        /// Gets or sets the major version number of IPP.
        /// </summary>
        public byte VersionMajor { get; set; }
#pragma warning restore CA1720 // Identifier contains type name

        /// <summary>
        /// Gets or sets the operation id in case message is client's request.
        /// </summary>
        public OperationId? OperationId { get; set; }

        /// <summary>
        /// Gets or sets the status code in case message is the response from Printer.
        /// </summary>
        public StatusCode? StatusCode { get; set; }

        /// <summary>
        /// Gets or sets the request id.
        /// </summary>
        public int RequestId { get; set; }

        /// <summary>
        /// Gets or sets the stream with data to print.
        /// </summary>
        public Stream Data { get; set; }

        /// <summary>
        /// Gets or sets the Operation Attribute Group.
        /// Attached to every message.
        /// </summary>
        public IppGroup OperationAttributes
        {
            get
            {
                return this.IppGroups.ContainsKey(IppTag.Operation) ? this.IppGroups[IppTag.Operation] : null;
            }

            set
            {
                this.IppGroups[IppTag.Operation] = value;
            }
        }

        /// <summary>
        /// Gets or sets the Printer Attribute Group.
        /// The single message can contain only one Printer attribute group.
        /// </summary>
        public IppGroup PrinterAttributes
        {
            get
            {
                return this.IppGroups == null || !this.IppGroups.ContainsKey(IppTag.Printer) ? null : this.IppGroups[IppTag.Printer];
            }

            set
            {
                this.IppGroups[IppTag.Printer] = value;
            }
        }

        /// <summary>
        /// Gets or sets the Job Attribute Group.
        /// The single message can contain only one Job attribute group.
        /// </summary>
        public IppGroup JobAttributes
        {
            get
            {
                return this.IppGroups.ContainsKey(IppTag.Job) ? this.IppGroups[IppTag.Job] : null;
            }

            set
            {
                this.IppGroups[IppTag.Job] = value;
            }
        }

        /// <summary>
        /// Gets or sets Unsupported Attribute Group.
        /// The message can contain only one unsupported attribute group.
        /// </summary>
        public IppGroup UnsupportedAttributes
        {
            get
            {
                return this.IppGroups.ContainsKey(IppTag.Unsupported) ? this.IppGroups[IppTag.Unsupported] : null;
            }

            set
            {
                this.IppGroups[IppTag.Unsupported] = value;
            }
        }

        /// <summary>
        /// Gets or sets the Job Subscription Attribute Group.
        /// The single message can contain multiple Job Subscription attribute groups.
        /// </summary>
        public ICollection<IppGroup> SubscriptionAttributesList
        {
            get
            {
                if (!this.IppGroupLists.ContainsKey(IppTag.Subscription))
                {
                    return new List<IppGroup>();
                }

                return this.IppGroupLists[IppTag.Subscription];
            }

            set
            {
                this.IppGroupLists[IppTag.Subscription] = value;
            }
        }

        /// <summary>
        /// Gets or sets the Event Notification Attribute Group.
        /// The single message can contain multiple Event Notification attribute groups.
        /// </summary>
        public ICollection<IppGroup> EventNotificationAttributesList
        {
            get
            {
                if (!this.IppGroupLists.ContainsKey(IppTag.EventNotification))
                {
                    return new List<IppGroup>();
                }

                return this.IppGroupLists[IppTag.EventNotification];
            }

            set
            {
                this.IppGroupLists[IppTag.EventNotification] = value;
            }
        }

        /// <summary>
        /// Gets or sets the Job Attribute Group.
        /// The single message can contain multiple Job attribute groups.
        /// </summary>
        public ICollection<IppGroup> JobAttributesList
        {
            get
            {
                if (!this.IppGroupLists.ContainsKey(IppTag.Job))
                {
                    return new List<IppGroup>();
                }

                return this.IppGroupLists[IppTag.Job];
            }

            set
            {
                this.IppGroupLists[IppTag.Job] = value;
            }
        }

        /// <summary>
        /// Adds the attribute to the given list of attributes inside attribute group
        /// </summary>
        /// <param name="ippGroup">Attribute group to which attribute should be added</param>
        /// <param name="attribute">Attribute to add</param>
        public void AddAttribute(IppTag ippGroup, IppAttribute attribute)
        {
            if (!this.IppGroups.ContainsKey(ippGroup))
            {
                this.IppGroups.Add(ippGroup, new IppGroup());
            }

            this.IppGroups[ippGroup].Attributes.Add(attribute);
        }

        /// <summary>
        /// Adds the attribute to the given list of attributes or
        /// replaces it if the attribute with give name and tag is already is the list.
        /// </summary>
        /// <param name="ippGroup">Attribute group to which attribute should be added</param>
        /// <param name="attribute">Attribute to add</param>
        public void ReplaceAttribute(IppTag ippGroup, IppAttribute attribute)
        {
            if (!this.IppGroups.ContainsKey(ippGroup))
            {
                this.IppGroups.Add(ippGroup, new IppGroup());
            }

            IppAttribute oldAttribute =
                this.IppGroups[ippGroup].Attributes.FirstOrDefault(ippAttribute => ippAttribute.Tag == attribute.Tag && ippAttribute.Name == attribute.Name);

            if (oldAttribute != null)
            {
                this.IppGroups[ippGroup].Attributes.Remove(oldAttribute);
            }

            this.IppGroups[ippGroup].Attributes.Add(attribute);
        }

        /// <summary>
        /// Adds the collection to the given attribute group
        /// </summary>
        /// <param name="ippGroup">Attribute group to which collection should be added</param>
        /// <param name="collection">Collection to add</param>
        public void AddCollection(IppTag ippGroup, IppCollection collection)
        {
            if (!this.IppGroups.ContainsKey(ippGroup))
            {
                this.IppGroups.Add(ippGroup, new IppGroup());
            }

            this.IppGroups[ippGroup].Collections.Add(collection);
        }

        /// <summary>
        /// Gets the Attribute Group by a given tag.
        /// If tag is not present, the null is returned.
        /// </summary>
        /// <param name="ippGroup">Tag, corresponding to searched group</param>
        /// <returns>Attribute Group, or null, if attribute group with given tag is not present in the message</returns>
        public IppGroup GetIppGroup(IppTag ippGroup)
        {
            if (!this.IppGroups.ContainsKey(ippGroup))
            {
                return null;
            }

            return this.IppGroups[ippGroup];
        }

        /// <summary>
        /// Gets the Attribute Group List by a given tag.
        /// If tag is not present, the null is returned.
        /// </summary>
        /// <param name="ippGroup">Tag, corresponding to searched group list</param>
        /// <returns>Attribute Group list, or null, if attribute group with given tag is not present in the message</returns>
        public ICollection<IppGroup> GetIppGroupList(IppTag ippGroup)
        {
            if (!this.IppGroupLists.ContainsKey(ippGroup))
            {
                return null;
            }

            return this.IppGroupLists[ippGroup];
        }

        /// <summary>
        /// Serializes the message into stream.
        /// As no stream size limitations are assumed, don't attach huge amount of data
        /// that cannot fit into client's memory.
        /// </summary>
        /// <param name="outputStream">Stream to which serialize the message</param>
        public Task Serialize(Stream outputStream)
        {
            IppSerializer serializer = new IppSerializer();
            return serializer.Serialize(this, outputStream);
        }

        /// <summary>
        /// Serializes the message into byte array.
        /// As no stream size limitations are intended, don't attach huge amount of data
        /// that cannot fit into client's memory.
        /// </summary>
        /// <param name="shouldIncludeData">Indicates, whether the data stream should be serialized also</param>
        /// <returns>Byte array representation of message</returns>
        public Task<byte[]> Serialize(bool shouldIncludeData = true)
        {
            IppSerializer serializer = new IppSerializer();
            return serializer.Serialize(this, shouldIncludeData);
        }

        /// <summary>
        /// Parses the message send to Printer, including real job
        /// </summary>
        /// <param name="stream">Stream to parse</param>
        /// <param name="isServerResponse">Should be true, if a message was sent from server</param>
        /// <returns>Representation of ipp message</returns>
        public static Task<IppMessage> Parse(Stream stream, bool isServerResponse = false)
        {
            IppDeserializer deserializer = new IppDeserializer();
            return deserializer.Parse(stream, isServerResponse);
        }

        /// <summary>
        /// Overrides to string method to give more info about the IPP message
        /// </summary>
        /// <returns>String containing message info</returns>
        public override string ToString()
        {
            StringBuilder result = new StringBuilder();

            string nl = System.Environment.NewLine;
            result.Append(nl);

            result.Append($"{nameof(this.VersionMajor)}: {this.VersionMajor}{nl}");
            result.Append($"{nameof(this.VersionMinor)}: {this.VersionMinor}{nl}");
            result.Append($"{nameof(this.OperationId)}: {this.OperationId}{nl}");
            result.Append($"{nameof(this.StatusCode)}: {this.StatusCode}{nl}");
            result.Append($"{nameof(this.RequestId)}: {this.RequestId}{nl}");

            foreach (IppTag tag in this.IppGroups.Keys)
            {
                IppGroup attributeGroup = this.IppGroups[tag];
                result.Append($"{tag}:{nl}");
                if (attributeGroup != null)
                {
                    // Attributes
                    if (attributeGroup.Attributes != null)
                    {
                        foreach (IppAttribute attribute in attributeGroup.Attributes)
                        {
                            result.Append(attribute.ToString(1));
                        }
                    }

                    // Collections
                    if (attributeGroup.Collections != null)
                    {
                        foreach (IppCollection collection in attributeGroup.Collections)
                        {
                            result.Append(collection.ToString(1)).Append(nl);
                        }
                    }
                }
            }

            return result.ToString();
        }
    }
}
