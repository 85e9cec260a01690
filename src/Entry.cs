/*
 * Holds one player's totals together with baseline counters for kills, bosses and deaths. Write
 * sends those three counters minus their baselines, clamped at zero, in a fixed field order. Read
 * takes them back in the same order and leaves the baselines at zero, so entries that are read are
 * already net. Shown builds a net copy in the same way for display.
 */
using System;

namespace TorneZo
{
    // One player's standings. Kills, bosses and deaths are counted from the Base values,
    // which are subtracted before an entry is sent or shown.
    internal class Entry
    {
        public long Id;
        public string Name = "";
        public double Damage;
        public float MaxHit;
        public int Kills;
        public int Bosses;
        public int Deaths;
        public int BaseKills;
        public int BaseBosses;
        public int BaseDeaths;

        internal void Write(ZPackage pkg)
        {
            pkg.Write(Id);
            pkg.Write(Name);
            pkg.Write(Damage);
            pkg.Write(MaxHit);
            // Clamped at zero: Kills 12 with BaseKills 15 is sent as 0, not -3.
            pkg.Write(Math.Max(0, Kills - BaseKills));
            pkg.Write(Math.Max(0, Bosses - BaseBosses));
            pkg.Write(Math.Max(0, Deaths - BaseDeaths));
        }

        internal static Entry Read(ZPackage pkg)
        {
            // Field order must mirror Write exactly: long, string, double, float, then three ints.
            return new Entry
            {
                Id = pkg.ReadLong(),
                Name = pkg.ReadString(),
                Damage = pkg.ReadDouble(),
                MaxHit = pkg.ReadSingle(),
                Kills = pkg.ReadInt(),
                Bosses = pkg.ReadInt(),
                Deaths = pkg.ReadInt(),
            };
        }

        internal Entry Shown()
        {
            return new Entry
            {
                Id = Id,
                Name = Name,
                Damage = Damage,
                MaxHit = MaxHit,
                Kills = Math.Max(0, Kills - BaseKills),
                Bosses = Math.Max(0, Bosses - BaseBosses),
                Deaths = Math.Max(0, Deaths - BaseDeaths),
            };
        }
    }
}
