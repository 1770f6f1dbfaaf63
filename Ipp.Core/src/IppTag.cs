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
