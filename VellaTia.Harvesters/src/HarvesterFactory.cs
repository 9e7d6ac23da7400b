/*
 * Specializes the generic Factory for IHarvester without adding members.
 */
namespace VellaTia.Harvesters
{
    using VellaTia.Common;

    public class HarvesterFactory : Factory<IHarvester>
    {
    }
}
