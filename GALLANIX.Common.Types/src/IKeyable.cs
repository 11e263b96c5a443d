/*
 * Lets an object produce a key of type TKey that identifies it.
 */
namespace GALLANIX.Common.Types {

    public interface IKeyable<TKey> {
        TKey ToKey();
    }
}
