
/*
 * Lists the kinds of wave mutator, including a None value.
 */
namespace RoR2BaseDefense
{
    public enum WaveMutatorType
    {
        None,
        AerialAssault,
        EliteVanguard,
        Siege
    }
}
