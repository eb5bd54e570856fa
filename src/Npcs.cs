/*
 * Declares enumerations for character kinds and the two service types.
 */
using UnityEngine;

namespace MidgardPlus.Minds
{
    public enum NpcKind { Villager, Companion, Trader, Raven, Dvergr, Other, Chief }
    public enum ServiceKind { OpenAiCompatible, Anthropic }
}
