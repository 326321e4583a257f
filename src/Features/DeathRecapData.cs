using System;
using System.Collections.Generic;

namespace CyroTec.Features;

/// Plain data for a death recap.
internal sealed class DeathRecapData
{
    public DateTime When;
    public Who Killer;
    public float KillingBlow;
    public float Overkill;
    public float[] KillingTypes;

    /// The rows, with the total taken and what was stopped.
    public List<Row> Rows = new List<Row>();
    public float Taken;
    public float Stopped;
    public float Seconds;
    public float MaxHealth;

    internal sealed class Row
    {
        public Who Who;
        public float Taken;
        public float Raw;
        public int Hits;
        public int Ticks;
        public int Blocked;
        /// <summary>
        /// Each row starts with eleven zeroed type slots. KillingTypes stays null until it is set,
        /// and Rows starts empty.
        /// </summary>
        public float[] Types = new float[Dmg.Count];
    }
}
