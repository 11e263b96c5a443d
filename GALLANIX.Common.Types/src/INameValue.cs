/*
 * Read-only generic pair of a name and a value, used for IMailer's extra headers.
 */
namespace GALLANIX.Common.Types
{
    public interface INameValue<TName, TValue>
    {
        TName Name { get; }
        TValue Value { get; }
    }
}
