/*
 * Reads an IPP message from a stream. It reads an 8-byte big-endian header first, then
 * tag-delimited attribute groups up to the end tag, and leaves the stream positioned at the
 * document data. Parse runs ParseHeader and then ParseAllAttributeGroups. Each group is read by
 * ParseAttributeGroup, which returns the delimiter tag that stopped it, so the outer loop can
 * dispatch the next group without reading that byte again. Attributes are read by ParseAttribute
 * as name-length, name, value-length, value records, and collections are walked with a stack in
 * ParseAttributeCollection. Results go into message.IppGroups keyed by group tag, and each group
 * tag is also appended to the instance's AttributeGroupsParsed list.
 */
namespace Ipp.Converter
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using Core;
    using Core.Helpers;
    using Exceptions;
    using Interfaces;

    internal class IppDeserializer : IIppDeserializer
    {
        public IppDeserializer()
        {
            this.AttributeGroupsParsed = new List<IppTag>();
        }

        private List<IppTag> AttributeGroupsParsed { get; }

        /// <summary>
        /// Parses the message send to Printer, excluding real job
        /// </summary>
        /// <param name="stream">Stream from which to read</param>
        /// <param name="isServerResponse">Indicated whether message was sent from client or server</param>
        /// <returns>The representation of message send to the Printer</returns>
        public async Task<IppMessage> Parse(Stream stream, bool isServerResponse)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            IppMessage ipp = new IppMessage();
            // The header must be consumed first because the group parser starts reading at byte 8.
            await ParseHeader(stream, ipp, isServerResponse).ConfigureAwait(false);
            await this.ParseAllAttributeGroups(stream, ipp).ConfigureAwait(false);
            // After the end tag, the rest of the stream is the document content, so the same
            // stream object is stored and reading Data continues from just past the end tag.
            ipp.Data = stream;
            return ipp;
        }

        private static async Task ParseHeader(Stream stream, IppMessage message, bool isServerResponse)
        {
            byte[] header = new byte[8];
            int read = 0, count;
            // ReadAsync may return fewer bytes than asked for, so this keeps reading until 8 bytes
            // arrive or ReadAsync returns 0 at end of stream.
            while (read < 8 && (count = await stream.ReadAsync(header, read, 8 - read).ConfigureAwait(false)) > 0)
            {
                read += count;
            }

            CheckMessageHeaderLength(read);

            message.VersionMajor = header[0];
            message.VersionMinor = header[1];
            // Bytes 2-3 mean a status code in responses and an operation id in requests, so only
            // one of the two nullable properties is set.
            if (isServerResponse)
            {
                message.StatusCode = ParseStatusCode(header);
            }
            else
            {
                message.OperationId = ParseOperationId(header);
            }

            // Bytes 4-7 hold the request id.
            message.RequestId = ParseRequestId(header);
        }

        private async Task ParseAllAttributeGroups(Stream stream, IppMessage message)
        {
            int value = await stream.ReadByteAsync().ConfigureAwait(false);
            CheckUnexpectedEndOfStream(value);

            // The value is cast to byte because Enum.IsDefined needs a value of the enum's
            // underlying type. Unlike GetNextTag, an unknown first tag throws here instead of
            // becoming Undefined.
            if (!Enum.IsDefined(typeof(IppTag), (byte)value))
            {
                throw new IppConverterException("IPP message corrupted: unknown tag - " + value, IppMessageErrorType.UnknownTag);
            }

            IppTag tag = (IppTag)(byte)value;

            // If the end tag follows the header directly, the message has no groups.
            while (tag != IppTag.End)
            {
                if (IsAttributeGroup(tag))
                {
                    // Undefined gets no IppGroups entry.
                    if (tag != IppTag.Undefined)
                    {
                        this.AttributeGroupsParsed.Add(tag);
                        CreateListForCorrectGroup(message, tag);
                    }

                    // The returned tag is always a group delimiter other than Undefined, so the
                    // loop goes on with it.
                    tag = await this.ParseAttributeGroup(stream, tag, message).ConfigureAwait(false);
                }
                else
                {
                    // Only the first byte can reach this, because every later tag comes from
                    // ParseAttributeGroup.
                    throw new IppConverterException(
                        "IPP message contains top level tag different from attribute group", IppMessageErrorType.MissingAttributeGroupTag);
                }
            }
        }

        private static void CheckUnexpectedEndOfStream(int value)
        {
            if (value == -1)
            {
                throw new IppConverterException("IPP message corrupted: unexpected end of stream", IppMessageErrorType.UnexpectedEndOfMessage);
            }
        }

        /// <summary>
        /// Lengths are read as signed 16-bit values, so 0x8000 and above come out negative and are
        /// rejected. The largest accepted length is 32767.
        /// </summary>
        private static void CheckFieldLength(short length)
        {
            if (length < 0)
            {
                throw new IppConverterException("IPP message corrupted: negative field length - " + length, IppMessageErrorType.MalformedMessage);
            }
        }

        private static void CheckMessageHeaderLength(int read)
        {
            if (read < 8)
            {
                throw new IppConverterException("IPP message is shorter than 8 bytes", IppMessageErrorType.UnexpectedEndOfMessage);
            }
        }

        private static OperationId ParseOperationId(byte[] header)
        {
            // Codes that are not recognized map to UnknownOrUnsupported instead of throwing.
            short codeValue = header.ParseShort16BigEndian(2);
            return Enum.IsDefined(typeof(OperationId), codeValue) ? (OperationId)codeValue : OperationId.UnknownOrUnsupported;
        }

        private static StatusCode ParseStatusCode(byte[] header)
        {
            short codeValue = header.ParseShort16BigEndian(2);
            // Status codes that are not recognized map to UnknownError.
            return Enum.IsDefined(typeof(StatusCode), codeValue) ? (StatusCode)codeValue : StatusCode.UnknownError;
        }

        private static int ParseRequestId(byte[] header)
        {
            // The value is read as signed, so request ids with the high bit set are rejected.
            int result = header.ParseInt32BigEndian(4);
            if (result < 0)
            {
                throw new IppConverterException("Request id cannot be less than 0", IppMessageErrorType.BadRequestId);
            }

            return result;
        }

        /// <summary>
        /// Checks if tag represents beginning of the attribute group
        /// </summary>
        /// <param name="tag">Tag to check</param>
        /// <returns>True if tag represents beginning of the attribute group</returns>
        private static bool IsAttributeGroup(IppTag tag)
        {
            // Undefined counts as a delimiter here, but ParseAttributeGroup excludes it and parses
            // such bytes as value tags.
            return
                tag == IppTag.Operation ||
                tag == IppTag.Job ||
                tag == IppTag.End ||
                tag == IppTag.Printer ||
                tag == IppTag.Unsupported ||
                tag == IppTag.Undefined;
        }

        /// <summary>
        /// Creates appropriate list inside the message.
        /// Should be called once for each attribute group parsed in each message.
        /// Otherwise, there can be one message with multiple same attribute group.
        /// </summary>
        /// <param name="message">message to which the list should be added</param>
        /// <param name="tag">Indicates, which list should be created</param>
        private static void CreateListForCorrectGroup(IppMessage message, IppTag tag)
        {
            // If a group tag repeats, for example two Job groups, the existing IppGroup is reused,
            // so the attributes of both groups end up merged in one group.
            if (!message.IppGroups.ContainsKey(tag))
            {
                message.IppGroups.Add(tag, new IppGroup());
            }
        }

        private async Task<IppTag> ParseAttributeGroup(Stream stream, IppTag tag, IppMessage message)
        {
            // previousAttribute is local to each group, so an additional value can never attach to
            // an attribute from an earlier group.
            IppTag nextTag = await GetNextTag(stream).ConfigureAwait(false);

            IppAttribute previousAttribute = null;
            // The name carries over between collections in this group. After a collection named
            // "media-col", a following nameless begCollection, which is an extra value of the same
            // attribute, also gets the name "media-col".
            string lastCollectionName = string.Empty;

            // Unknown bytes (Undefined) are parsed as value attributes. The loop stops on
            // Operation, Job, Printer, Unsupported or End.
            while (!IsAttributeGroup(nextTag) || nextTag == IppTag.Undefined)
            {
                IppAttribute attribute = await ParseAttribute(stream, nextTag).ConfigureAwait(false);

                if (attribute.Tag == IppTag.BegCollection)
                {
                    // store collection name for nested collections
                    if (!String.IsNullOrEmpty(attribute.Name))
                    {
                        lastCollectionName = attribute.Name;
                    }
                    IppCollection collection = await ParseAttributeCollection(stream, lastCollectionName).ConfigureAwait(false);
                    // Collections go into the group's Collections list and do not update
                    // previousAttribute, so a nameless value after a collection attaches to the
                    // named attribute before it.
                    AddCollectionToCorrectGroup(message, tag, collection);
                }
                else if (string.IsNullOrEmpty(attribute.Name))
                {
                    // A record with no name is an additional value of the preceding named
                    // attribute.
                    if (previousAttribute == null)
                    {
                        throw new IppConverterException("additional-value attribute before single-value attribute", IppMessageErrorType.MalformedMessage);
                    }

                    // Only the values are kept and the extra record's tag is dropped. For example,
                    // a named record with value "a" followed by a nameless record with "b" gives
                    // one attribute with two values.
                    previousAttribute.Values.AddRange(attribute.Values);
                }
                else
                {
                    previousAttribute = attribute;
                    AddAttributeToCorrectGroup(message, tag, attribute);
                }

                nextTag = await GetNextTag(stream).ConfigureAwait(false);
            }

            return nextTag;
        }

        private async Task<IppTag> GetNextTag(Stream stream)
        {
            // Bytes outside IppTag become Undefined instead of throwing, so unknown value types
            // can still be read as attributes.
            int nextTag = await stream.ReadByteAsync().ConfigureAwait(false);
            CheckUnexpectedEndOfStream(nextTag);

            if (!Enum.IsDefined(typeof(IppTag), (byte)nextTag))
            {
                return IppTag.Undefined;
            }

            return (IppTag)(byte)nextTag;
        }

        /// <summary>
        /// Parses ipp attribute from the given stream
        /// </summary>
        /// <param name="stream">The input stream</param>
        /// <param name="tag">Tag of the parsed attribute</param>
        /// <returns>Attribute parsed from the stream</returns>
        private static async Task<IppAttribute> ParseAttribute(Stream stream, IppTag tag)
        {
            IppAttribute attribute = new IppAttribute { Tag = tag };
            // The name length is followed by that many ASCII name bytes.
            short attributeNameLength = (await stream.ReadExactlyAsync(2)).ParseShort16BigEndian(0);
            CheckFieldLength(attributeNameLength);

            // A zero-length name leaves Name at its initial value, which callers test with
            // IsNullOrEmpty to detect additional values.
            if (attributeNameLength != 0)
            {
                byte[] data = await stream.ReadExactlyAsync(attributeNameLength);
                attribute.Name = Encoding.ASCII.GetString(data);
            }

            // There can be attributes with no name, which are multivalued
            short attributeValueLength = (await stream.ReadExactlyAsync(2)).ParseShort16BigEndian(0);
            CheckFieldLength(attributeValueLength);

            if (attributeValueLength != 0)
            {
                byte[] data = await stream.ReadExactlyAsync(attributeValueLength);
                attribute.Values.Add(data);
            }
            else
            {
                // A zero-length value still adds one empty array, so Values always holds exactly
                // one entry. The collection code relies on this when it reads ElementAt(0).
                attribute.Values.Add(Array.Empty<byte>());
            }

            return attribute;
        }

        /// <summary>
        /// Parses ipp attribute collection from the given stream
        /// </summary>
        /// <param name="stream">The input stream</param>
        /// <param name="collectionName">Name of the collection</param>
        /// <returns>Attribute collection parsed from the stream</returns>
        private async Task<IppCollection> ParseAttributeCollection(Stream stream, string collectionName)
        {
            // The stack holds the open collections: a nested begCollection pushes one and
            // endCollection pops one. The root's name comes from the caller because the
            // begCollection record was already read.
            IppCollection rootCollection = new IppCollection { Name = collectionName };
            Stack<IppCollection> openCollections = new Stack<IppCollection>();
            openCollections.Push(rootCollection);
            IppTag currentTag = await GetNextTag(stream).ConfigureAwait(false);

            while (openCollections.Count > 0)
            {
                IppCollection collection = openCollections.Peek();

                if (currentTag == IppTag.EndCollection)
                {
                    // The endCollection record still carries name and value length fields, so it
                    // is read here only to consume them.
                    await ParseAttribute(stream, currentTag).ConfigureAwait(false);
                    openCollections.Pop();

                    if (openCollections.Count == 0)
                    {
                        // The method returns without reading another tag, so the caller's next
                        // GetNextTag sees the byte right after the root's endCollection.
                        break;
                    }

                    currentTag = await GetNextTag(stream).ConfigureAwait(false);
                    continue;
                }

                IppAttribute attribute = await ParseAttribute(stream, currentTag).ConfigureAwait(false);

                // Each member is a memberAttrName record, whose value is the member's name,
                // followed by a value record.
                if (attribute.Tag == IppTag.MemberAttrName)
                {
                    currentTag = await this.GetNextTag(stream).ConfigureAwait(false);

                    if (currentTag == IppTag.BegCollection)
                    {
                        // This consumes the nested begCollection record's fields. The nested
                        // collection is named after the member name value, not the record's own
                        // name.
                        await ParseAttribute(stream, currentTag).ConfigureAwait(false);
                        IppCollection nestedCollection =
                            new IppCollection { Name = Encoding.ASCII.GetString(attribute.Values.ElementAt(0)) };
                        collection.IppCollections.Add(nestedCollection);
                        openCollections.Push(nestedCollection);
                    }
                    else
                    {
                        var nestedAttribute = await ParseAttribute(stream, currentTag).ConfigureAwait(false);
                        // The member becomes an attribute carrying the value record's tag and
                        // values, named by the member name. For example, a member name
                        // "x-dimension" followed by an integer record gives an attribute named
                        // "x-dimension" with that record's tag.
                        IppAttribute ippAttribute = new IppAttribute(currentTag, Encoding.ASCII.GetString(attribute.Values.ElementAt(0)), nestedAttribute.Values);
                        collection.Attributes.Add(ippAttribute);
                    }
                }
                else
                {
                    // Inside a collection, any record other than memberAttrName or endCollection
                    // stops parsing.
                    throw new IppConverterException(
                        "unknown format of ipp message, after begCollection tag there should be memberAttrName tag",
                        IppMessageErrorType.MalformedMessage);
                }

                currentTag = await GetNextTag(stream).ConfigureAwait(false);
            }

            return rootCollection;
        }

        /// <summary>
        /// Adds parsed collection to a correct group inside the message.
        /// </summary>
        /// <param name="message">Message to which the collection should be added.</param>
        /// <param name="tag">Indicates, to which group the collection should be added.</param>
        /// <param name="collection">Collection which should be inserted into the message</param>
        private static void AddCollectionToCorrectGroup(IppMessage message, IppTag tag, IppCollection collection)
        {
            // This uses the indexer, so it relies on CreateListForCorrectGroup having created the
            // entry for this tag.
            message.IppGroups[tag].Collections.Add(collection);
        }

        /// <summary>
        /// Adds parsed attribute to a correct group inside the message.
        /// </summary>
        /// <param name="message">Message to which the attribute should be added.</param>
        /// <param name="tag">Indicates, to which group the attribute should be added.</param>
        /// <param name="attribute">Attribute which should be inserted into the message</param>
        private static void AddAttributeToCorrectGroup(IppMessage message, IppTag tag, IppAttribute attribute)
        {
            // Like the collection case, this indexes IppGroups directly and so needs the entry
            // created when the group tag was read.
            message.IppGroups[tag].Attributes.Add(attribute);
        }
    }
}
