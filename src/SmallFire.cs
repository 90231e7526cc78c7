/*
 * Runs a small-fire callout for a CitizenFX game script. Init first calls CheckDept, which sets
 * jobSelect and isFireDept from the player's department. It then starts the TimeKeeper loop,
 * registers the chosen location and lights one fire through StartFire. Last, it picks the
 * dispatcher subtitle and description from jobSelect and isFireDept. The ActiveFires list is
 * shared by StartFire, stopFires and TimeKeeper, which drops fires that are no longer active.
 * OnCancelBefore removes every fire and clears isCallActive, which ends the TimeKeeper loop.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CalloutAPI;
using CitizenFX.Core;
using CitizenFX.Core.Native;

namespace SmallFire
{
    [CalloutProperties("Small Fire", "Brisavo", "1.0", Probability.Medium)]

    public class SmallFire: Callout
    {
        /// <summary>
        /// Index into jobCoords, set by CheckDept. Init's switch also uses it to pick the matching
        /// text, so each case number must stay aligned with its coordinate.
        /// </summary>
        private int jobSelect;
        /// <summary>
        /// Only CheckDept sets this to true, for the fire department. It switches the dispatch text
        /// to the variant that says PD was not notified.
        /// </summary>
        private bool isFireDept = false;
        /// <summary>
        /// Guard for the TimeKeeper loop. Init sets it true and OnCancelBefore sets it false, and
        /// the loop exits at its next check.
        /// </summary>
        private bool isCallActive = false;
        /// <summary>
        /// Milliseconds that must pass between two rounds of fire management in TimeKeeper.
        /// </summary>
        private const int ManageFireTimeout = 50;
        private Random random = new Random();
        /// <summary>
        /// Thirteen fire locations, indexed 0 to 12. CheckDept draws department-specific ranges
        /// from this array, and Init's switch has one case for each index.
        /// </summary>
        public Vector3[] jobCoords = new Vector3[] { new Vector3(-432.864f, 6092.207f, 31.574f), new Vector3(-478.028f, 5517.077f, 80.002f), new Vector3(366.046f, 4417.528f, 62.875f), new Vector3(440.924f, 6510.945f, 28.730f), new Vector3(-84.332f, 6481.124f, 31.491f), new Vector3(-44.889f, 6625.679f, 30.205f), new Vector3(1432.715f, 3622.477f, 36.008f), new Vector3(1284.544f, 3622.574f, 33.816f), new Vector3(129.169f, -1486.668f, 29.140f), new Vector3(142.135f, -1212.964f, 29.295f), new Vector3(1187.190f, -1231.101f, 35.173f), new Vector3(-1419.726f, -1039.096f, 5.537f), new Vector3(-1204.721f, -1793.541f, 3.908f) };

        /// <summary>
        /// Fires started by this callout. StartFire adds to the list, while stopFires and
        /// TimeKeeper remove from it.
        /// </summary>
        private List<FireScript.Fire> ActiveFires = new List<FireScript.Fire>();

        public SmallFire()
        {
            // Uses a zero position at construction time. Init calls InitBase again with the
            // location CheckDept chose.
            InitBase(new Vector3(0, 0, 0));

            ShortName = "Small Fire";
            CalloutDescription =
                "A small fire has been reported, but could spread. Please respond and secure the area/extinguish it if you think it's safe!\n ";
            ResponseCode = 3;
            StartDistance = 50f;
        }

        public override async Task Init()
        {
            // Reset here because CheckDept only ever sets the flag to true, never back to false.
            isFireDept = false;
            CheckDept();
            // The loop is started before StartFire so the fire is managed from its first tick, and
            // runs until OnCancelBefore ends the call.
            isCallActive = true;
            // Not awaited. The async void method returns at its first Delay and keeps looping in
            // the background while Init continues.
            TimeKeeper();
            // Must come after CheckDept, because jobSelect is only valid once CheckDept has run.
            InitBase(jobCoords[jobSelect]);

            ShortName = "Small Fire";
            ResponseCode = 3;
            StartDistance = 50f;
            OnAccept(75f, BlipColor.Yellow, BlipSprite.BigCircle, 100);
            // Four flames within range 5, with no explosion. Both values are below StartFire's
            // caps of 100 and 30, so they pass through unchanged.
            StartFire(jobCoords[jobSelect], 4, 5, false);
            Game.PlayerPed.Weapons.Remove(WeaponHash.FireExtinguisher);
            // Removing the extinguisher first and then giving it again leaves the player with this
            // call's 2000-unit grant. The third argument is false here, unlike the one in OnStart.
            Game.PlayerPed.Weapons.Give(WeaponHash.FireExtinguisher, 2000, false, false);
			// Each case sets both the on-screen subtitle and CalloutDescription for its jobCoords
			// index. When isFireDept is true, the subtitle reads the same in every case.
			switch (jobSelect)
			{
                    case 0:
						if (!isFireDept)
                        {
							DrawSubtitle("[CONTROL] Small fire reported, I've pushed details to your MDT.", 5000);
							CalloutDescription = "A small fire has been reported, but could spread. Please respond and secure the area/extinguish it if you think it's safe! \nWe've been told that the fire has broken out after a malfunction of a generator. We're unsure if there is a risk with regards to fuel. We've not called FD yet, if you need them, then call them.";
						}
						else
                        {
							DrawSubtitle("[CONTROL] Small fire in progress, no persons trapped. PD not notified.", 5000);
							CalloutDescription = "A small fire has been reported, but could spread. Please respond and secure the area/extinguish it if you think it's safe! \nWe've been told that the fire has broken out after a malfunction of a generator. We're unsure if there is a risk with regards to fuel.";
						}
						break;
                    case 1:
						if (!isFireDept)
                        {
							DrawSubtitle("[CONTROL] Small fire reported by a storage tank, FD haven't been notified at this time.", 5000);
							CalloutDescription = "A small fire has been reported, but could spread. Please respond and secure the area/extinguish it if you think it's safe! \nIt appears that the electrical box beside a storage tank in the forest has caught light. FD haven't been called as yet.";
						}
						else
                        {
							DrawSubtitle("[CONTROL] Small fire in progress, no persons trapped. PD not notified.", 5000);
							CalloutDescription = "A small fire has been reported, but could spread. Please respond and secure the area/extinguish it if you think it's safe! \nIt appears that the electrical box beside a storage tank in the forest has caught light.";
						}
						break;
                    case 2:
						if (!isFireDept)
                        {
							DrawSubtitle("[CONTROL] Small fire reported, FD haven't been notified at this time.", 5000);
							CalloutDescription = "A small fire has been reported, but could spread. Please respond and secure the area/extinguish it if you think it's safe! \nA trailer beside the roadway is reported as alight. No word if the trailer is laden or not.";
						}
						else
                        {
							DrawSubtitle("[CONTROL] Small fire in progress, no persons trapped. PD not notified.", 5000);
							CalloutDescription = "A small fire has been reported, but could spread. Please respond and secure the area/extinguish it if you think it's safe! \nA trailer beside the roadway is reported as alight. No word if the trailer is laden or not.";
						}
						break;
                    case 3:
						if (!isFireDept)
                        {
							DrawSubtitle("[CONTROL] Small fire reported, FD haven't been notified at this time.", 5000);
							CalloutDescription = "A small fire has been reported, but could spread. Please respond and secure the area/extinguish it if you think it's safe! \nA storage shack on this farm has caught light. Doesn't look like anyone was inside at the time though.";
						}
						else
                        {
							DrawSubtitle("[CONTROL] Small fire in progress, no persons trapped. PD not notified.", 5000);
							CalloutDescription = "A small fire has been reported, but could spread. Please respond and secure the area/extinguish it if you think it's safe! \nA storage shack on this farm has caught light. Doesn't look like anyone was inside at the time though.";
						}
						break;
                    // Cases 4 through 8 use identical text, so those five locations read the same
                    // to the player.
                    case 4:
						if (!isFireDept)
                        {
							DrawSubtitle("[CONTROL] Small fire reported, FD haven't been notified at this time.", 5000);
							CalloutDescription = "A small fire has been reported, but could spread. Please respond and secure the area/extinguish it if you think it's safe! \nIt's been reported that the fire is beside some bins nearby a building.";
						}
						else
                        {
							DrawSubtitle("[CONTROL] Small fire in progress, no persons trapped. PD not notified.", 5000);
							CalloutDescription = "A small fire has been reported, but could spread. Please respond and secure the area/extinguish it if you think it's safe! \nIt's been reported that the fire is beside some bins nearby a building.";
						}
						break;
                    case 5:
						if (!isFireDept)
                        {
							DrawSubtitle("[CONTROL] Small fire reported, FD haven't been notified at this time.", 5000);
							CalloutDescription = "A small fire has been reported, but could spread. Please respond and secure the area/extinguish it if you think it's safe! \nIt's been reported that the fire is beside some bins nearby a building.";
						}
						else
                        {
							DrawSubtitle("[CONTROL] Small fire in progress, no persons trapped. PD not notified.", 5000);
							CalloutDescription = "A small fire has been reported, but could spread. Please respond and secure the area/extinguish it if you think it's safe! \nIt's been reported that the fire is beside some bins nearby a building.";
						}
						break;
                    case 6:
						if (!isFireDept)
                        {
							DrawSubtitle("[CONTROL] Small fire reported, FD haven't been notified at this time.", 5000);
							CalloutDescription = "A small fire has been reported, but could spread. Please respond and secure the area/extinguish it if you think it's safe! \nIt's been reported that the fire is beside some bins nearby a building.";
						}
						else
                        {
							DrawSubtitle("[CONTROL] Small fire in progress, no persons trapped. PD not notified.", 5000);
							CalloutDescription = "A small fire has been reported, but could spread. Please respond and secure the area/extinguish it if you think it's safe! \nIt's been reported that the fire is beside some bins nearby a building.";
						}
						break;
                    case 7:
						if (!isFireDept)
                        {
							DrawSubtitle("[CONTROL] Small fire reported, FD haven't been notified at this time.", 5000);
							CalloutDescription = "A small fire has been reported, but could spread. Please respond and secure the area/extinguish it if you think it's safe! \nIt's been reported that the fire is beside some bins nearby a building.";
						}
						else
                        {
							DrawSubtitle("[CONTROL] Small fire in progress, no persons trapped. PD not notified.", 5000);
							CalloutDescription = "A small fire has been reported, but could spread. Please respond and secure the area/extinguish it if you think it's safe! \nIt's been reported that the fire is beside some bins nearby a building.";
						}
						break;
                    case 8:
						if (!isFireDept)
                        {
							DrawSubtitle("[CONTROL] Small fire reported, FD haven't been notified at this time.", 5000);
							CalloutDescription = "A small fire has been reported, but could spread. Please respond and secure the area/extinguish it if you think it's safe! \nIt's been reported that the fire is beside some bins nearby a building.";
						}
						else
                        {
							DrawSubtitle("[CONTROL] Small fire in progress, no persons trapped. PD not notified.", 5000);
							CalloutDescription = "A small fire has been reported, but could spread. Please respond and secure the area/extinguish it if you think it's safe! \nIt's been reported that the fire is beside some bins nearby a building.";
						}
						break;
                    case 9:
						if (!isFireDept)
                        {
							DrawSubtitle("[CONTROL] Small fire reported, FD haven't been notified at this time.", 5000);
							CalloutDescription = "A small fire has been reported, but could spread. Please respond and secure the area/extinguish it if you think it's safe! \nInformant states the fire appears to have started in some junk left under the highway overpass.";
						}
						else
                        {
							DrawSubtitle("[CONTROL] Small fire in progress, no persons trapped. PD not notified.", 5000);
							CalloutDescription = "A small fire has been reported, but could spread. Please respond and secure the area/extinguish it if you think it's safe! \nInformant states the fire appears to have started in some junk left under the highway overpass.";
						}
						break;
                    case 10:
						if (!isFireDept)
                        {
							DrawSubtitle("[CONTROL] Small fire reported, FD haven't been notified at this time.", 5000);
							CalloutDescription = "A small fire has been reported, but could spread. Please respond and secure the area/extinguish it if you think it's safe! \nThe informant thinks the fire has started amongst an industrial vent.";
						}
						else
                        {
							DrawSubtitle("[CONTROL] Small fire in progress, no persons trapped. PD not notified.", 5000);
							CalloutDescription = "A small fire has been reported, but could spread. Please respond and secure the area/extinguish it if you think it's safe! \nThe informant thinks the fire has started amongst an industrial vent.";
						}
						break;
                    case 11:
						if (!isFireDept)
                        {
							DrawSubtitle("[CONTROL] Small fire reported, FD haven't been notified at this time.", 5000);
							CalloutDescription = "A small fire has been reported, but could spread. Please respond and secure the area/extinguish it if you think it's safe! \nMultiple calls on this now, it appears to be a bin on the beachfront that is alight.";
						}
						else
                        {
							DrawSubtitle("[CONTROL] Small fire in progress, no persons trapped. PD not notified.", 5000);
							CalloutDescription = "A small fire has been reported, but could spread. Please respond and secure the area/extinguish it if you think it's safe! \nMultiple calls on this now, it appears to be a bin on the beachfront that is alight.";
						}
						break;
                    case 12:
						if (!isFireDept)
                        {
							DrawSubtitle("[CONTROL] Small fire reported, FD haven't been notified at this time.", 5000);
							CalloutDescription = "A small fire has been reported, but could spread. Please respond and secure the area/extinguish it if you think it's safe! \nCall has come in from the coastguard control tower, seems the bin store has gone up in flames.";
						}
						else
                        {
							DrawSubtitle("[CONTROL] Small fire in progress, no persons trapped. PD not notified.", 5000);
							CalloutDescription = "A small fire has been reported, but could spread. Please respond and secure the area/extinguish it if you think it's safe! \nCall has come in from the coastguard control tower, seems the bin store has gone up in flames.";
						}
						break;
			}
        }

        /// <summary>
        /// Runs the base start logic first, then gives every assigned player an extinguisher with
        /// 2000 units, passing true for the third argument.
        /// </summary>
        public override void OnStart(Ped player)
        {
            base.OnStart(player);
            foreach(Ped p in AssignedPlayers)
            {
                p.Weapons.Give(WeaponHash.FireExtinguisher, 2000, true, false);
            }
        }

        /// <summary>
        /// Picks jobSelect from a range keyed on the exact Department string returned by
        /// GetPlayerData. The upper bound of Random.Next is exclusive, so Park Rangers get 0 to 5,
        /// Sheriffs 0 to 7, and Police 8 to 12. The fire department and any unknown name draw from
        /// all 13 locations.
        /// </summary>
        private void CheckDept()
        {
            dynamic dept = GetPlayerData();
            if(dept.Department == "San Andreas Park Rangers")
            {
                // For example, Next(0, 6) can return 5 but never 6, so rangers only get the first
                // six locations.
                jobSelect = random.Next(0, 6);
            }
            else if (dept.Department == "Blaine County Sheriffs Office")
            {
                jobSelect = random.Next(0, 8);
            }
            else if (dept.Department == "Los Santos Police Department")
            {
                jobSelect = random.Next(8, 13);
            }
            else if (dept.Department == "San Andreas Fire Department")
            {
                jobSelect = random.Next(0, jobCoords.Length);
                // This is the only place isFireDept becomes true, which selects the
                // fire-department wording in Init.
                isFireDept = true;
            }
            else
            {
                // Any other spelling or case of a department name lands here, and that player
                // draws from every location.
                Debug.WriteLine("LANTAVO: Department name not recognised, rolling all available callout locations.");
                jobSelect = random.Next(0, jobCoords.Length);
            }
        }

        private void StartFire(Vector3 firePos, int maxFlames, int maxRange, bool explosion)
        {
            // The fire is placed 0.87 units below the stored point. A stored Z of 31.574 gives a
            // fire at 30.704.
            Vector3 pos = firePos;
            pos.Z -= 0.87f;
            // Caps the range at 30 and the flame count at 100. A call with maxRange 45 would
            // create a fire with range 30.
            if (maxRange > 30)
            {
                maxRange = 30;
            }

            if (maxFlames > 100)
            {
                maxFlames = 100;
            }

            FireScript.Fire fire = new FireScript.Fire(pos, maxFlames, false, maxRange, explosion);
            // The fire is added to ActiveFires before it starts, so TimeKeeper can manage it and
            // stopFires can reach it.
            ActiveFires.Add(fire);
            fire.Start();
        }

        /// <summary>
        /// Removes fires from the game and from ActiveFires. When onlyNearbyFires is false, every
        /// fire goes and pos and distance are ignored. When it is true, only fires strictly closer
        /// than distance are removed.
        /// </summary>
        private void stopFires(bool onlyNearbyFires, Vector3 pos, float distance = 35f)
        {
            // Loops over a snapshot array so that removing items from ActiveFires inside the loop
            // doesn't break the enumeration.
            foreach (FireScript.Fire fire in ActiveFires.ToArray())
            {
                // With onlyNearbyFires true and the default of 35, a fire 40 units from pos is
                // kept and one 20 units away is removed.
                if (!onlyNearbyFires || (Vector3.Distance(fire.Position, pos) < distance))
                {
                    fire.Remove(false);
                    ActiveFires.Remove(fire);
                }
            }
        }

        /// <summary>
        /// Polls every 10 ms while isCallActive is true. It runs a management pass only after
        /// ManageFireTimeout has elapsed, and it prunes fires that report themselves inactive.
        /// </summary>
        private async void TimeKeeper()
        {
            DateTime lastManaged = DateTime.Now;
            while (isCallActive)
            {
                await BaseScript.Delay(10);
                // The test is strictly greater than 50 ms and is checked in 10 ms steps. A pass
                // therefore runs at the first poll after more than 50 ms have passed since the
                // last one, and the timer restarts from that moment.
                if ((DateTime.Now - lastManaged).TotalMilliseconds > ManageFireTimeout)
                {
                    lastManaged = DateTime.Now;
                    // Iterates a copy because inactive fires are removed from ActiveFires during
                    // the same pass.
                    foreach (FireScript.Fire fire in ActiveFires.ToArray())
                    {
                        if (fire.Active)
                        {
                            fire.Manage();
                        }
                        else
                        {
                            // Once a fire is inactive it is dropped without another Manage call,
                            // so the list only holds fires that still need attention.
                            ActiveFires.Remove(fire);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shows message as a subtitle for dur milliseconds. It uses the begin, add-component and
        /// end text natives in that order, with the "STRING" format holding the single substring.
        /// </summary>
        void DrawSubtitle(string message, int dur)
        {
            API.BeginTextCommandPrint("STRING");
            API.AddTextComponentSubstringPlayerName(message);
            API.EndTextCommandPrint(dur, false);
        }

        /// <summary>
        /// Removes every fire, whatever its distance, because onlyNearbyFires is false. It then
        /// stops the TimeKeeper loop and logs how many fires remain in the list.
        /// </summary>
        public override void OnCancelBefore()
        {
            stopFires(false, jobCoords[jobSelect], 35f);
            // Cleared after stopFires has emptied ActiveFires, so the loop's last pass has nothing
            // left to manage.
            isCallActive = false;
            Debug.WriteLine("LANTAVO: Fires cleared. Active Fires:" + ActiveFires.Count);
        }
    }
}
