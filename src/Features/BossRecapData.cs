using System;
using System.Collections.Generic;

namespace CyroTec.Features
{
    // One source of damage in a boss recap: weapon, ammo or effect, with its per-type split.
    internal sealed class RecapSource
    {
        public string Weapon;
        public string Ammo;
        public string Effect;
        public int Skill;
        public float Total;
        public int Hits;
        /// <summary>
        /// -1 is outside the index range of Types.
        /// </summary>
        public int Type = -1;
        /// <summary>
        /// Per-type split with 11 slots, the same length as RecapFighter.Types, so a source's split
        /// can be added in slot by slot.
        /// </summary>
        public float[] Types = new float[Dmg.Count];
    }

    // One fighter in a boss recap, with their sources.
    internal sealed class RecapFighter
    {
        public Who Who;
        public bool IsLocal;
        /// <summary>
        /// Total, Hits and Types are kept at fighter level as well as per source.
        /// </summary>
        public bool Estimated;
        public float Total;
        public int Hits;
        public float[] Types = new float[Dmg.Count];
        public List<RecapSource> Sources = new List<RecapSource>();
    }

    // A finished boss fight: who hit it for what.
    internal sealed class BossRecapData
    {
        public string Name;
        public string Prefab;
        public float MaxHealth;
        public float Seconds;
        public float Total;
        public DateTime When;
        public List<RecapFighter> Fighters = new List<RecapFighter>();
    }
}
