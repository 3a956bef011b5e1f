/*
 * Lists the ability command kinds, stored as bytes, and the contract every networked command
 * follows: Mirror serialization in both directions, validation against a unit and the game state,
 * and execution on a unit.
 */
using Mirror;
using TacticsGame.Network;

namespace TacticsGame.Abilities
{
    public enum AbilityCommandType : byte
    {
        None = 0,
        Move = 1,
        Attack = 2,
        MoveAttack = 3,
        Composite = 4,
    }

    public interface INetworkAbilityCommand
    {
        AbilityCommandType CommandType { get; }
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
        bool Validate(NetworkUnit unit, GameState gameState);
        void Execute(NetworkUnit unit);
    }
}
