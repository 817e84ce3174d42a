using System.Collections.Generic;
using UnityEngine;

namespace Mibera
{
    // Placeholder: members only, written for real in its own change.
    public sealed class UnitView : MonoBehaviour
    {
        public int Id;
        public string HeroId;
        public int Team;
        public bool Mine;
        public int Stars;
        public int MaxHp, Hp, MaxMana, Mana, Shield;
        public Color Element;
        public bool Ranged;
        public bool ShowBar = true;
        public List<int> Items = new List<int>();
        public Transform Foe;

        public bool Alive => true;
        public Vector3 Chest => transform.position;
        public Vector3 WeaponTip => transform.position;
        public Vector3 Goal => transform.position;
        public Transform Target => null;
        public string Clip => "idle";
        public float ClipSpeed => 1f;
        public bool Leaping => false;
        public bool Stunned => false;
        public float RecoilAmount => 0f;
        public float SquashAmount => 1f;
        public HeroRig Rig => null;

        public static UnitView Spawn(GameObject prefab, Transform parent, int team, Color rimTint) => null;
        public void Place(Vector3 pos, float yawDeg) { }
        public void Appear(float delay, string clip = "spawn") { }
        public void SetSize(float scale, bool snap) { }
        public void MoveTo(Vector3 to, float seconds, bool chained = false, Vector3? next = null) { }
        public void SetStunned(bool on) { }
        public void Celebrate(float delay) { }
        public void Windup(Transform target, float seconds) { }
        public void Strike(Transform target, bool crit) { }
        public void Shoot(Transform target) { }
        public void Channel(Transform target, float seconds) { }
        public void Release(Transform target) { }
        public void Hurt(Vector3 fromWorld, float power) { }
        public void Freeze(float seconds) { }
        public void Dodge() { }
        public void Leap(Vector3 landing, float seconds) { }
        public void Die() { }
        public void PowerUp(float seconds) { }
        public void Lift() { }
        public void Carry(Vector3 world) { }
        public void Drop(Vector3 world) { }
        public void Cheer(string clip) { }
        public bool FootLocked(int foot) => false;
    }
}
