/*
 * Declares an empty public class with no members, fields or behavior.
 */
namespace MiveRel.ClusterService.Plugins.Swordfish
{
    public class MethodsDispatcher
    {

    }
}
