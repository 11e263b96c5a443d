/*
 * Minimal mutable email address made of a display name and an address.
 */
namespace GALLANIX.Common.Types
{
    public interface IEmailAddress
    {
        string DisplayName { get; set; }
        string Address { get; set; }
    }
}
