// Stand-in for the FireScript resource's Fire (namespace FireScript), written from SmallFire's calls alone.
// A small working fire: it lights its first flame at its point through the game's fire natives, spreads one
// flame a turn up to its flame count within its range, forgets the flames the game no longer has, and goes
// inactive when none burn. It makes no explosion, and has no use for the flag that SmallFire passes as false.
using System;
using System.Collections.Generic;
using CitizenFX.Core;
using CitizenFX.Core.Native;

namespace FireScript
{
    public class Fire
    {
        private readonly int maxFlames;
        private readonly int maxRange;
        /// <summary>The game's handle and the point of each flame that burns.</summary>
        private readonly List<(int Handle, Vector3 Position)> flames = new List<(int, Vector3)>();

        public Vector3 Position { get; }
        public bool Active { get; private set; }

        public Fire(Vector3 position, int maxFlames, bool flag, int maxRange, bool explosion)
        {
            Position = position;
            this.maxFlames = maxFlames;
            this.maxRange = maxRange;
        }

        public void Start()
        {
            lock (flames)
            {
                Active = true;
                Light(Position);
            }
        }

        public void Manage()
        {
            lock (flames)
            {
                flames.RemoveAll(f => API.GetNumberOfFiresInRange(f.Position.X, f.Position.Y, f.Position.Z, 0.1f) == 0);
                if (flames.Count == 0)
                {
                    Active = false;
                }
                else if (flames.Count < maxFlames)
                {
                    double angle = Random.Shared.NextDouble() * 2 * Math.PI;
                    double distance = Random.Shared.NextDouble() * maxRange;
                    Light(new Vector3(Position.X + (float)(Math.Cos(angle) * distance), Position.Y + (float)(Math.Sin(angle) * distance), Position.Z));
                }
            }
        }

        /// <summary>Puts out every flame; this stand-in has no use for the flag.</summary>
        public void Remove(bool flag)
        {
            lock (flames)
            {
                foreach ((int Handle, Vector3 Position) flame in flames)
                {
                    API.RemoveScriptFire(flame.Handle);
                }
                flames.Clear();
                Active = false;
            }
        }

        private void Light(Vector3 at) => flames.Add((API.StartScriptFire(at.X, at.Y, at.Z, 0, false), at));
    }
}
