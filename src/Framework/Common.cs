/*
 * Kinds of node change sent to the broadcaster; only Updated exists.
 */
namespace GALREVAN.Framework.Common
{
    public enum CapActionEnum
    {
        Updated
    }
}
