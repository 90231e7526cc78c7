// Stand-in for FivePD's callout API (namespace CalloutAPI), the host's side of a callout. It is not FivePD:
// it keeps what a callout sets for the host to read, the on-duty player's data, and prints the map marker.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CitizenFX.Core;

namespace CalloutAPI
{
    public enum Probability { Medium }

    [AttributeUsage(AttributeTargets.Class)]
    public class CalloutPropertiesAttribute : Attribute
    {
        public string Name { get; }
        public string Author { get; }
        public string Version { get; }
        public Probability Probability { get; }

        public CalloutPropertiesAttribute(string name, string author, string version, Probability probability)
        {
            Name = name;
            Author = author;
            Version = version;
            Probability = probability;
        }
    }

    /// <summary>The on-duty player's data; the host sets the department when the player goes on duty.</summary>
    public class PlayerData
    {
        public static PlayerData OnDuty { get; } = new PlayerData();

        public string Department { get; set; }
    }

    public abstract class Callout
    {
        public string ShortName { get; set; }
        public string CalloutDescription { get; set; }
        public int ResponseCode { get; set; }
        public float StartDistance { get; set; }
        public Vector3 Location { get; private set; }
        /// <summary>The players on this call: the one who accepted it, and any the host adds.</summary>
        public List<Ped> AssignedPlayers { get; } = new List<Ped>();

        protected void InitBase(Vector3 location) => Location = location;

        /// <summary>The player has accepted: they join the call and the area is marked on the map.</summary>
        protected void OnAccept(float radius, BlipColor color, BlipSprite sprite, int alpha)
        {
            if (!AssignedPlayers.Contains(Game.PlayerPed))
            {
                AssignedPlayers.Add(Game.PlayerPed);
            }
            Console.WriteLine($"[map] {color} {sprite} of {radius} m (alpha {alpha}) around {Location}");
        }

        protected PlayerData GetPlayerData() => PlayerData.OnDuty;

        public virtual Task Init() => Task.CompletedTask;

        public virtual void OnStart(Ped player) { }

        public virtual void OnCancelBefore() { }
    }
}
