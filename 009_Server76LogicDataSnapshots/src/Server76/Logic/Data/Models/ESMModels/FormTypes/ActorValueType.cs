/*
 * Plain, non-flag category numbers for actor values, running from 0 to 12 without gaps. A uint
 * outside that range can still be cast to this type, but it has no name.
 */
namespace Server76.Logic.Data.Models.ESMModels.FormTypes
{
    public enum ActorValueType : uint
    {
        DerivedAttribute    = 0u,
        SpecialAttribute    = 1u,
        Skill               = 2u,
        AIAttribute         = 3u,
        Resistance          = 4u,
        Condition           = 5u,
        Charge              = 6u,
        IntValue            = 7u,
        Variable            = 8u,
        Resource            = 9u,
        Aggregate           = 10u,
        Reputation          = 11u,
        Unknown             = 12u
    }
}
