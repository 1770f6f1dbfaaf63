/*
 * Lists the outcomes an authentication attempt can report, from acceptance through dual-factor PIN
 * errors.
 */
namespace Contracts
{
    public enum AuthenticationStatus
    {
        Accepted,
        InvalidCredentials,
        RejectedByRbe,
        RequiredCardRegistration,
        RequiredDualFactorRegistration,
        DualFactorPinNotRegistered,
        DualFactorIncorrectPinProvided,
        DualFactorInvalidPinLength,
    }
}
