/*
 * Anything that can asynchronously open a Stream over its content.
 */
using System.IO;
using System.Threading.Tasks;

namespace GALLANIX.Common.Types {
    public interface IStreamableObject {
        Task<Stream> GetStreamAsync();
    }
}
