/*
 * Generic one-way conversion from a source type to an output type.
 */
namespace GALLANIX.Common.Types
{
    public interface IConverter<source, output>
    {
        output Convert(source input);
    }
}
