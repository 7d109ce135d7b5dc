/*
 * Declares an empty generic class with two type parameters and no members.
 */
namespace ZalleTor.U7.Base.Cache
{
    public class GenericCacheProvider<K, V>
    {
    }
}
