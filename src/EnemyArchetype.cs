
/*
 * Lists five enemy archetype identifiers, from Swarm to Destroyer.
 */
namespace RoR2BaseDefense
{
    public enum EnemyArchetype
    {
        Swarm,
        Titan,
        Demolition,
        Basic,
        Destroyer
    }
}
