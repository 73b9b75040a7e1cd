// Stand-in for the game's shared state that no single game type owns: the lines the game prints,
// its keys and actions, the ground and the item in the player's hand.
using System;
using System.Collections.Generic;
using SandSailorStudio.Inventory;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Stubs
{
    public static class Game
    {
        public const KeyCode DropKey = KeyCode.Q;
        /// <summary>The game's interact action on E, and the anvil's rotate and quench actions.</summary>
        public static readonly InputAction Interact = new("Interact", KeyCode.E);
        public static readonly InputAction Rotate = new("Rotate", KeyCode.R);
        public static readonly InputAction Quench = new("Quench", KeyCode.F);

        /// <summary>What lies on the ground.</summary>
        public static readonly List<Item> Ground = new();

        /// <summary>Equip point [0] of the local player.</summary>
        public static EquipmentItem Hand
        {
            get => SSSGame.EquipmentManager.Local?.equipPoints[0]._item;
        }

        public static void Say(string line) => Console.WriteLine($"[game] {line}");
    }
}
