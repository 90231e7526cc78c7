// FivePD's part of one call, played in a console: the host loads the callout by its attribute, offers it,
// puts the player on duty with the department given as the first argument, and plays the call through.
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CalloutAPI;
using CitizenFX.Core;
using CitizenFX.Core.Native;

Type type = Assembly.Load("SmallFire").GetTypes().First(t => t.GetCustomAttribute<CalloutPropertiesAttribute>() != null);
CalloutPropertiesAttribute properties = type.GetCustomAttribute<CalloutPropertiesAttribute>();
Callout callout = (Callout)Activator.CreateInstance(type);
Console.WriteLine($"Offer: {properties.Name} by {properties.Author}, version {properties.Version}, probability {properties.Probability}");
Console.WriteLine($"{callout.ShortName}, code {callout.ResponseCode}: {callout.CalloutDescription}");

PlayerData.OnDuty.Department = args.Length > 0 ? args[0] : "San Andreas Fire Department";
Console.WriteLine($"Accepted by {PlayerData.OnDuty.Department}");
await callout.Init();
Vector3 location = callout.Location;
Console.WriteLine($"Location: {location}");
Console.WriteLine($"Briefing: {callout.CalloutDescription}");

await Task.Delay(1000);
Console.WriteLine($"Fires burning within 6 m: {API.GetNumberOfFiresInRange(location.X, location.Y, location.Z, 6f)}");

callout.OnStart(Game.PlayerPed);
Console.WriteLine($"Arrived: extinguisher {Game.PlayerPed.Weapons.Rounds[WeaponHash.FireExtinguisher]} rounds, in hand: {Game.PlayerPed.Weapons.InHand}");

API.StopFireInRange(location.X, location.Y, location.Z, 6f);
Console.WriteLine($"Extinguished: fires within 6 m: {API.GetNumberOfFiresInRange(location.X, location.Y, location.Z, 6f)}");
callout.OnCancelBefore();
