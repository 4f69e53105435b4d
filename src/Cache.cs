/*
 * Builds permission cache keys: KeyPermisos("a", "b") gives "openid.permisos.a.b".
 */
namespace Dalrazo.OpenId;

public static partial class ConstantesOpenId
{
    public static class Cache
    {
        public static string KeyPermisos(params string[] userIds)
        {
            return "openid.permisos." + string.Join(".", userIds);
        }
    }
}
