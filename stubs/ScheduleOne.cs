// Stand-in for the game's own classes that src/ uses: players with crime data, health and the
// value RPCs, crimes, the law manager and police officers, the crime status UI and explosions.
// Each prints what it does, as the game would show it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : MonoBehaviour
    {
        public static Player Local { get; set; }
        public static List<Player> PlayerList { get; } = new List<Player>();

        public PlayerCrimeData CrimeData { get; set; }
        public NetworkObject NetworkObject { get; set; }
        public bool IsLocalPlayer { get; set; }
        public NetworkConnection Owner { get; set; }
        public PlayerHealth Health { get; set; }
        public NetworkObject CurrentVehicle { get; set; }

        /// <summary>Server RPC: on the host it runs here, from a client it leaves for the host.</summary>
        public void SendValue(string variableName, string value, bool sendToOwner)
        {
            if (InstanceFinder.IsServer) RpcLogic___SendValue_2710490105(variableName, value, sendToOwner);
            else Console.WriteLine($"[net] player {NetworkObject.ObjectId} sends to host: {variableName} = {value}");
        }

        /// <summary>Target RPC: runs on the client that owns conn.</summary>
        public void ReceiveValue(NetworkConnection conn, string variableName, string value) =>
            Console.WriteLine($"[net] to client {conn.ClientId} (player {NetworkObject.ObjectId}): {variableName} = {value}");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___SendValue_2710490105(string variableName, string value, bool sendToOwner) =>
            Console.WriteLine($"[game] player {NetworkObject.ObjectId} value {variableName} = {value}");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___ReceiveValue_3214932186(NetworkConnection conn, string variableName, string value) =>
            Console.WriteLine($"[game] received value {variableName} = {value}");
    }

    public class PlayerHealth
    {
        public Player Player { get; set; }
        public float CurrentHealth { get; set; } = 100f;

        public void TakeDamage(float damage, bool flinch = true, bool playBloodMist = true)
        {
            CurrentHealth = Math.Max(0f, CurrentHealth - damage);
            Console.WriteLine($"[game] player {Player.NetworkObject.ObjectId} takes {damage:0.#} damage, health {CurrentHealth:0.#}");
        }
    }

    public class PlayerCrimeData : MonoBehaviour
    {
        public enum EPursuitLevel { None, Investigating, Searching, Pursuing, Arresting }

        public const float SEARCH_TIME_INVESTIGATING = 30f;
        public const float SEARCH_TIME_PURSUIT = 60f;
        /// <summary>Seconds in Searching or Pursuing before the game raises the level.</summary>
        public const float ESCALATION_TIME = 20f;

        public EPursuitLevel CurrentPursuitLevel { get; private set; }
        public float TimeSinceSighted { get; set; }
        public Vector3 LastKnownPosition { get; private set; }
        public Dictionary<Crime, int> Crimes { get; } = new Dictionary<Crime, int>();
        private float _timeInLevel;

        public void SetPursuitLevel(EPursuitLevel level)
        {
            if (level != CurrentPursuitLevel) Console.WriteLine($"[game] pursuit level {CurrentPursuitLevel} -> {level}");
            CurrentPursuitLevel = level;
            _timeInLevel = 0f;
        }

        public void TimeoutPursuit()
        {
            SetPursuitLevel(EPursuitLevel.None);
            ClearCrimes();
        }

        public void RecordLastKnownPosition(bool resetTimeSinceSighted)
        {
            LastKnownPosition = transform.position;
            if (resetTimeSinceSighted) TimeSinceSighted = 0f;
        }

        public void ClearCrimes() => Crimes.Clear();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddCrime(Crime crime, int quantity = 1)
        {
            Console.WriteLine($"[game] crime recorded: {crime.GetType().Name}");
            foreach (var c in Crimes.Keys)
                if (c.GetType() == crime.GetType()) { Crimes[c] += quantity; return; }
            Crimes[crime] = quantity;
        }

        /// <summary>The game's per-frame update of the crime data.</summary>
        public void Update()
        {
            TimeSinceSighted += Time.deltaTime;
            UpdateTimeout();
            UpdateEscalation();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateTimeout()
        {
            if (CurrentPursuitLevel != EPursuitLevel.None && TimeSinceSighted > GetSearchTime()) TimeoutPursuit();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateEscalation()
        {
            if (CurrentPursuitLevel != EPursuitLevel.Searching && CurrentPursuitLevel != EPursuitLevel.Pursuing) return;
            if ((_timeInLevel += Time.deltaTime) > ESCALATION_TIME) SetPursuitLevel(CurrentPursuitLevel + 1);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private float GetSearchTime() =>
            CurrentPursuitLevel == EPursuitLevel.Investigating ? SEARCH_TIME_INVESTIGATING : SEARCH_TIME_PURSUIT;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetShotAccuracyMultiplier() => 1f;
    }
}

namespace Il2CppScheduleOne.Law
{
    public class Crime : Il2CppSystem.Object { }
    public class PossessingControlledSubstances : Crime { }
    public class PossessingLowSeverityDrug : Crime { }
    public class PossessingModerateSeverityDrug : Crime { }
    public class PossessingHighSeverityDrug : Crime { }
    public class TransportingIllicitItems : Crime { }
    public class ViolatingCurfew : Crime { }
    public class AttemptingToSell : Crime { }
    public class Vandalism : Crime { }
    public class Theft : Crime { }
    public class Assault : Crime { }
    public class FailureToComply : Crime { }
    public class Evading : Crime { }
    public class BrandishingWeapon : Crime { }
    public class DrugTrafficking : Crime { }
    public class DischargeFirearm : Crime { }
    public class VehicularAssault : Crime { }
    public class DeadlyAssault : Crime { }

    public class LawManager : MonoBehaviour
    {
        public static int OfficerDispatchMin = 1;
        public static int OfficerDispatchMax = 2;

        /// <summary>Dispatches between OfficerDispatchMin and OfficerDispatchMax officers near the target.</summary>
        public void PoliceCalled(Player target, Crime crime)
        {
            int n = UnityEngine.Random.Range(OfficerDispatchMin, OfficerDispatchMax + 1);
            var at = target.transform.position;
            for (int i = 0; i < n; i++)
                PoliceOfficer.Spawn(at + Quaternion.Euler(0f, i * 360f / n, 0f) * new Vector3(0f, 0f, 30f));
            Console.WriteLine($"[game] police called for {crime.GetType().Name}: {n} officers dispatched");
        }
    }
}

namespace Il2CppScheduleOne.Police
{
    public class NPCHealth
    {
        public bool IsDead { get; set; }
        public bool IsKnockedOut { get; set; }
    }

    public class PoliceOfficer : MonoBehaviour
    {
        public static List<PoliceOfficer> Officers { get; } = new List<PoliceOfficer>();
        public NPCHealth Health { get; set; }

        public static PoliceOfficer Spawn(Vector3 pos)
        {
            var o = new GameObject("PoliceOfficer") { transform = { position = pos } }.AddComponent<PoliceOfficer>();
            o.Health = new NPCHealth();
            Officers.Add(o);
            return o;
        }
    }
}

namespace Il2CppScheduleOne.UI
{
    public class CrimeStatusUI : MonoBehaviour
    {
        public Transform InvestigatingMask { get; set; }
        public Transform UnderArrestMask { get; set; }
        public Transform WantedMask { get; set; }
        public Transform WantedDeadMask { get; set; }
    }
}

namespace Il2CppScheduleOne.Combat
{
    public enum EExplosionType { Default, SecondaryExplosion }

    public class ExplosionData
    {
        public float DamageRadius, MaxDamage, PushForceRadius, MaxPushForce;
        public bool CheckLoS;
        public EExplosionType ExplosionType;

        public static ExplosionData DefaultSmall => new ExplosionData
        {
            DamageRadius = 3f, MaxDamage = 60f, PushForceRadius = 5f, MaxPushForce = 300f,
            CheckLoS = true, ExplosionType = EExplosionType.Default,
        };
    }

    public class CombatManager : MonoBehaviour
    {
        /// <summary>Damages each player within the radius, falling off linearly from the centre.</summary>
        public void CreateExplosion(Vector3 origin, ExplosionData data)
        {
            Console.WriteLine($"[game] explosion {data.ExplosionType} at {origin} radius {data.DamageRadius:0.##} damage {data.MaxDamage:0.##} push {data.MaxPushForce:0.##} los {data.CheckLoS}");
            foreach (var p in Player.PlayerList)
            {
                var body = p.transform.position + Vector3.up;
                var d = Vector3.Distance(body, origin);
                if (d >= data.DamageRadius) continue;
                if (data.CheckLoS && Physics.Linecast(origin, body, ~(1 << 2), QueryTriggerInteraction.Ignore)) continue;
                p.Health.TakeDamage(data.MaxDamage * (1f - d / data.DamageRadius));
            }
        }
    }
}
