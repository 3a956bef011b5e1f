/*
 * Maps each command type tag to a factory, so received bytes become the right command again.
 * Serialize writes the tag as one byte and then the command's own fields. Deserialize reads that
 * byte, creates an empty command and lets it read the rest.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace TacticsGame.Abilities
{
    /// <summary>
    /// Registry for network ability commands.
    /// </summary>
    public static class NetworkAbilityCommandRegistry
    {
        private static readonly Dictionary<AbilityCommandType, Func<INetworkAbilityCommand>> _creators = new();

        public static void Register<T>(AbilityCommandType type) where T : INetworkAbilityCommand, new()
        {
            // Registering a type again replaces its earlier factory.
            _creators[type] = () => new T();
            Debug.Log($"[NetworkAbilityCommandRegistry] Registered {type}");
        }

        public static INetworkAbilityCommand Create(AbilityCommandType type)
        {
            if (_creators.TryGetValue(type, out var creator))
            {
                return creator();
            }
            Debug.LogError($"[NetworkAbilityCommandRegistry] Unknown command type: {type}");
            return null;
        }

        /// <summary>
        /// An unknown tag logs an error and returns null without reading further.
        /// </summary>
        public static INetworkAbilityCommand Deserialize(NetworkReader reader)
        {
            var type = (AbilityCommandType)reader.ReadByte();
            var command = Create(type);
            command?.Deserialize(reader);
            return command;
        }

        public static void Serialize(NetworkWriter writer, INetworkAbilityCommand command)
        {
            writer.WriteByte((byte)command.CommandType);
            command.Serialize(writer);
        }
    }
}
