// Stand-in for the FiveM client runtime (CitizenFX.Core and CitizenFX.Core.Native), the game host that
// SmallFire runs inside. It is not the runtime: it keeps the player's ped and its weapons, prints what the
// player would see, and keeps the game's fires as points, with only the members that SmallFire and the
// FireScript stand-in call.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CitizenFX.Core
{
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public override string ToString() => $"{X:0.###}, {Y:0.###}, {Z:0.###}";
    }

    public enum WeaponHash { FireExtinguisher }

    public enum BlipColor { Yellow }

    public enum BlipSprite { BigCircle }

    public class WeaponCollection
    {
        /// <summary>The weapons the ped holds and the rounds of each.</summary>
        public Dictionary<WeaponHash, int> Rounds { get; } = new Dictionary<WeaponHash, int>();

        /// <summary>The weapon in the ped's hand, if any.</summary>
        public WeaponHash? InHand { get; private set; }

        /// <summary>
        /// A weapon the ped lacks comes with ammoCount rounds; one it already holds keeps its rounds.
        /// </summary>
        public void Give(WeaponHash hash, int ammoCount, bool equipNow, bool isAmmoLoaded)
        {
            if (!Rounds.ContainsKey(hash))
            {
                Rounds[hash] = ammoCount;
            }
            if (equipNow)
            {
                InHand = hash;
            }
        }

        public void Remove(WeaponHash hash)
        {
            Rounds.Remove(hash);
            if (InHand == hash)
            {
                InHand = null;
            }
        }
    }

    public class Ped
    {
        public WeaponCollection Weapons { get; } = new WeaponCollection();
    }

    public static class Game
    {
        public static Ped PlayerPed { get; } = new Ped();
    }

    public abstract class BaseScript
    {
        public static Task Delay(int msecs) => Task.Delay(msecs);
    }

    public static class Debug
    {
        public static void WriteLine(string text) => Console.WriteLine(text);
    }
}

namespace CitizenFX.Core.Native
{
    public static class API
    {
        private static string subtitle = "";
        /// <summary>The game's fires by handle.</summary>
        private static readonly Dictionary<int, Vector3> fires = new Dictionary<int, Vector3>();
        private static int lastFire;

        public static void BeginTextCommandPrint(string entry) => subtitle = "";

        public static void AddTextComponentSubstringPlayerName(string text) => subtitle += text;

        public static void EndTextCommandPrint(int duration, bool drawImmediately) =>
            Console.WriteLine($"[subtitle, {duration} ms] {subtitle}");

        public static int StartScriptFire(float x, float y, float z, int maxChildren, bool isGasFire)
        {
            lock (fires)
            {
                fires[++lastFire] = new Vector3(x, y, z);
                return lastFire;
            }
        }

        public static void RemoveScriptFire(int handle)
        {
            lock (fires)
            {
                fires.Remove(handle);
            }
        }

        public static int GetNumberOfFiresInRange(float x, float y, float z, float radius)
        {
            lock (fires)
            {
                return FiresInRange(x, y, z, radius).Count;
            }
        }

        /// <summary>Puts out every fire within radius of the point, as the extinguisher does.</summary>
        public static void StopFireInRange(float x, float y, float z, float radius)
        {
            lock (fires)
            {
                foreach (int handle in FiresInRange(x, y, z, radius))
                {
                    fires.Remove(handle);
                }
            }
        }

        private static List<int> FiresInRange(float x, float y, float z, float radius)
        {
            List<int> handles = new List<int>();
            foreach (KeyValuePair<int, Vector3> fire in fires)
            {
                if (Vector3.Distance(fire.Value, new Vector3(x, y, z)) <= radius)
                {
                    handles.Add(fire.Key);
                }
            }
            return handles;
        }
    }
}
