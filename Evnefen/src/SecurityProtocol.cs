/*
 * Internal enum with two security modes: plain or symmetric key.
 */
namespace Evnefen
{
	internal enum SecurityProtocol {
		plain,
		symmetricKey
	};
}
