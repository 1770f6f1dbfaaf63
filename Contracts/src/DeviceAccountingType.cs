/*
 * Device accounting modes; numbering is implicit, so OnlineAccountingIpp is five.
 */
namespace Contracts
{
    public enum DeviceAccountingType
    {
        NoAccounting,
        OfflineAccounting,
        OnlineAccounting,
        VendorProvidedAccounting,
        Unknown,
        OnlineAccountingIpp
    }
}
