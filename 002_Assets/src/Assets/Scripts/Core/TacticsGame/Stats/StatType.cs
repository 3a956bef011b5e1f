/*
 * Stat kinds numbered 0 to 5. Affinity starts at 1, so its default value 0 is unnamed.
 */
namespace TacticsGame.Roster
{
    public enum StatType
    {
        Str = 0,
        Intelligence = 1,
        Dex = 2,
        Def = 3,
        Res = 4,
        Hp = 5,
    }

    public enum Affinity : byte
    {
        Primary = 1,
        Secondary = 2,
        Tertiary = 3,
    }
}
