/*
 * Contract for turning any object into indented serialized bytes.
 */
namespace Common
{
	public interface IIndentedSerializer
	{
		byte[] SerializeIndented(object data);
	}
}
