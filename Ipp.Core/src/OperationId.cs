using System;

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
