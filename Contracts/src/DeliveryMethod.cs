/*
 * Delivery methods with implicit values, so reordering members changes their numbers.
 */
namespace Contracts
{
    public enum DeliveryMethod
    {
        Raw,
        Ipp,
        Ipps,
        Lpr
    }
}
