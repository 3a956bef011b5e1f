/*
 * Holds one effect outcome for one target, identified by network id, with hand-written Mirror
 * serialization. Serialize and Deserialize must use the same field order and widths: byte, uint,
 * float, three bools, byte.
 */
using Mirror;

namespace TacticsGame.Abilities.Effects
{
    public struct EffectResult
    {
        public EffectResultType Type;
        public uint TargetNetId;
        public float Value;
        public bool TargetDied;
        public bool IsFumble;
        public bool IsStrongHit;
        public DamageType DamageType;

        public void Serialize(NetworkWriter writer)
        {
            // Enums are narrowed to one byte, so only values 0 to 255 come back unchanged.
            writer.WriteByte((byte)Type);
            writer.WriteUInt(TargetNetId);
            writer.WriteFloat(Value);
            writer.WriteBool(TargetDied);
            writer.WriteBool(IsFumble);
            writer.WriteBool(IsStrongHit);
            writer.WriteByte((byte)DamageType);
        }

        /// <summary>
        /// Reads fields in exactly the order Serialize writes them; changing one side alone breaks
        /// decoding of everything after the changed field.
        /// </summary>
        public static EffectResult Deserialize(NetworkReader reader)
        {
            return new EffectResult
            {
                Type = (EffectResultType)reader.ReadByte(),
                TargetNetId = reader.ReadUInt(),
                Value = reader.ReadFloat(),
                TargetDied = reader.ReadBool(),
                IsFumble = reader.ReadBool(),
                IsStrongHit = reader.ReadBool(),
                DamageType = (DamageType)reader.ReadByte(),
            };
        }
    }
}
