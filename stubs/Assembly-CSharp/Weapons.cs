// A plain stand-in of the game's weapons, for building and testing the plug-in: held objects, the hands
// that hold them, melee and ranged weapons with their cooldowns, and projectiles that fly, aim with
// their compensation and hit or miss through the engine's physics. Only the members the plug-in uses,
// plus what the simulation needs to run.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using UnityEngine;

/// <summary>A weapon: range, cooldown and its owner's data.</summary>
public class Weapon : MonoBehaviour
{
    /// <summary>The data of the unit holding it.</summary>
    private DataHandler internalConnectedData;
    public DataHandler connectedData
    {
        get => internalConnectedData;
        set => internalConnectedData = value;
    }

    public float maxRange = 1.5f;
    /// <summary>True for a weapon that fires projectiles.</summary>
    public bool isRange;
    /// <summary>Seconds between attacks.</summary>
    public float internalCooldown = 1f;
    /// <summary>Seconds since the last attack, counted at attackSpeedM, up to internalCooldown.</summary>
    public float internalCounter = 1f;
    /// <summary>Attack speed multiplier.</summary>
    public float attackSpeedM = 1f;
    /// <summary>Attacks made (the game's count, for the host).</summary>
    internal int m_attacks;

    public bool IsOnCooldown() => internalCounter < internalCooldown;

    void Update()
    {
        if (internalCounter < internalCooldown)
            internalCounter = Mathf.Min(internalCooldown, internalCounter + Time.deltaTime * attackSpeedM);
    }

    /// <summary>Attacks the target: a melee weapon hits it when it is within reach.</summary>
    public virtual void Attack(Vector3 targetPosition, Rigidbody targetRig, DataHandler targetData)
    {
        internalCounter = 0f;
        m_attacks++;
        DataHandler me = internalConnectedData;
        if (targetData == null || targetData.Dead || targetData.healthHandler == null || me == null || me.mainRig == null) return;
        Vector3 from = me.mainRig.position, to = targetData.mainRig != null ? targetData.mainRig.position : targetPosition;
        Vector3 d = to - from; d.y = 0f;
        float reach = maxRange + (targetData.unit != null ? targetData.unit.thickness : 0.3f) + 0.3f;
        if (d.magnitude > reach) return;
        // no hitting through the map
        if (Physics.Linecast(from, to, GameHost.MapMask, QueryTriggerInteraction.Ignore)) return;
        float damage = 0f;
        foreach (CollisionWeapon cw in GetComponentsInChildren<CollisionWeapon>(true)) damage = Mathf.Max(damage, cw.damage);
        targetData.healthHandler.TakeDamage(damage, d, me.unit, DamageType.Melee);
    }
}

/// <summary>A weapon that fires projectiles.</summary>
public class RangeWeapon : Weapon
{
    /// <summary>The projectile it fires (an inactive object that is copied).</summary>
    private GameObject objectToSpawn;
    /// <summary>The muzzle.</summary>
    private Transform shootPosition;
    public int numberOfObjects = 1;
    /// <summary>Spread of the shots, in degrees.</summary>
    public float spread = 1.5f;
    /// <summary>Projectiles fired, for the host.</summary>
    internal readonly List<MoveTransform> m_fired = new List<MoveTransform>();

    public RangeWeapon() { isRange = true; }

    internal void Setup(GameObject projectile, Transform muzzle) { objectToSpawn = projectile; shootPosition = muzzle; }
    internal Transform Muzzle => shootPosition;

    /// <summary>Fires numberOfObjects projectiles from the muzzle at the target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Attack(Vector3 targetPosition, Rigidbody targetRig, DataHandler targetData)
    {
        internalCounter = 0f;
        m_attacks++;
        if (objectToSpawn == null || shootPosition == null) return;
        DataHandler me = connectedData;
        Vector3 aimAt = targetRig != null ? targetRig.position : targetPosition;
        for (int i = 0; i < Mathf.Max(1, numberOfObjects); i++)
        {
            Vector3 muzzle = shootPosition.position;
            GameObject go = Instantiate(objectToSpawn, muzzle, Quaternion.LookRotation(aimAt - muzzle + Vector3.forward * 1e-4f));
            go.name = objectToSpawn.name;
            var th = go.GetComponent<TeamHolder>();
            if (th != null)
            {
                th.team = me != null && me.unit != null ? me.unit.Team : Team.Red;
                th.target = targetRig;
                th.spawner = me != null ? me.unit : null;
            }
            var hit = go.GetComponent<ProjectileHit>();
            if (hit != null) hit.m_owner = me;
            go.SetActive(true);
            Compensation comp = go.GetComponentInChildren<Compensation>(true);
            Vector3 dir = comp != null ? comp.GetCompensation(aimAt) : aimAt - muzzle;
            float extra = comp != null ? comp.ExtraSpeed(aimAt) : 0f;
            if (dir.sqrMagnitude < 1e-8f) dir = shootPosition.forward;
            dir = Quaternion.Euler(UnityEngine.Random.Range(-spread, spread), UnityEngine.Random.Range(-spread, spread), 0f) * dir.normalized;
            go.transform.rotation = Quaternion.LookRotation(dir);
            MoveTransform mt = go.GetComponent<MoveTransform>();
            if (mt != null)
            {
                mt.m_extraSpeed = extra;
                mt.Initialize();
                m_fired.Add(mt);
            }
        }
    }
}

/// <summary>The damaging part of a melee weapon.</summary>
public class CollisionWeapon : MonoBehaviour
{
    public float damage = 25f;
    private DataHandler connectedData;
    internal DataHandler Owner { get => connectedData; set => connectedData = value; }
}

/// <summary>Marks the part of a weapon that the left hand holds.</summary>
public class HandLeft : MonoBehaviour { }

/// <summary>How a held object sits: its place relative to the torso and its turn relative to the body.</summary>
public class HoldableData
{
    public Vector3 relativePosition = new Vector3(0.25f, -0.1f, 0.45f);
    public Vector3 forwardRotation = Vector3.forward;
    public Vector3 upRotation = Vector3.up;
}

/// <summary>The rig that steers a held object's aim.</summary>
public class PidData
{
    public Rigidbody rig;
}

/// <summary>An object a hand can hold: a weapon's body.</summary>
public class Holdable : MonoBehaviour
{
    public Rigidbody rig;
    public bool held;
    public DataHandler holderData;
    public HoldableData holdableData = new HoldableData();
    public PidData pidData;
    private HoldingHandler holdingHandler;
    internal HoldingHandler Handler { get => holdingHandler; set => holdingHandler = value; }
    /// <summary>Times this object was dropped (for the host).</summary>
    internal int m_drops;

    /// <summary>Called when the holder lets go of it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WasDropped()
    {
        m_drops++;
    }

    /// <summary>Each fixed step a loose object lying on something (no vertical motion) is slowed by friction.</summary>
    void FixedUpdate()
    {
        if (held || rig == null || rig.isKinematic || Mathf.Abs(rig.velocity.y) > 0.05f) return;
        Vector3 v = rig.velocity;
        Vector3 f = Vector3.MoveTowards(new Vector3(v.x, 0f, v.z), Vector3.zero, 6f * Time.deltaTime);
        rig.velocity = new Vector3(f.x, v.y, f.z);
    }
}

/// <summary>The hands of a unit and what they hold.</summary>
public class HoldingHandler : MonoBehaviour
{
    public enum HandType { rightHand = 0, leftHand = 1 }

    public Holdable rightObject;
    public Holdable leftObject;
    internal DataHandler m_data;
    /// <summary>Dropped objects go to this layer.</summary>
    internal const int DroppedLayer = 9;

    /// <summary>Takes the object in the right hand (and the left one when asked and free).</summary>
    public void GrabObject(Holdable holdable, bool leftHand, bool rightHand, Transform holdPoint)
    {
        if (holdable == null) return;
        if (rightHand) rightObject = holdable;
        if (leftHand) leftObject = holdable;
        holdable.held = true;
        holdable.holderData = m_data;
        holdable.Handler = this;
        if (holdable.rig != null) { holdable.rig.useGravity = false; holdable.rig.velocity = Vector3.zero; }
    }

    /// <summary>Lets go of everything held: it falls, and each object hears WasDropped.</summary>
    public void LetGoOfAll()
    {
        var all = new List<Holdable>();
        if (rightObject != null) all.Add(rightObject);
        if (leftObject != null && !all.Contains(leftObject)) all.Add(leftObject);
        rightObject = null; leftObject = null;
        WeaponHandler wh = m_data != null ? m_data.weaponHandler : null;
        foreach (Holdable h in all)
        {
            h.held = false;
            h.holderData = null;
            h.Handler = null;
            if (wh != null)
            {
                Weapon w = h.GetComponent<Weapon>();
                if (wh.rightWeapon == w) wh.rightWeapon = null;
                if (wh.leftWeapon == w) wh.leftWeapon = null;
            }
            h.transform.SetParent(null, true);
            SetLayer(h.transform, DroppedLayer);
            if (h.rig != null) { h.rig.useGravity = true; h.rig.isKinematic = false; }
            h.WasDropped();
        }
    }

    static void SetLayer(Transform t, int layer)
    {
        t.gameObject.layer = layer;
        for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i), layer);
    }

    /// <summary>
    /// Each fixed step the held object stays at the hand. Its turn is pulled back to the hold pose (toward the
    /// target when a ranged weapon is engaged) only while it is within 35 degrees of it: a weapon twisted
    /// further stays twisted.
    /// </summary>
    void FixedUpdate()
    {
        Holdable h = rightObject;
        DataHandler d = m_data;
        if (h == null || d == null || d.torso == null || d.characterForwardObject == null || h.rig == null) return;
        Rigidbody rb = h.rig;
        Vector3 hold = d.torso.TransformPoint(h.holdableData.relativePosition);
        rb.position = hold;
        rb.velocity = d.mainRig != null ? d.mainRig.velocity : Vector3.zero;
        Vector3 fwd = d.characterForwardObject.TransformDirection(h.holdableData.forwardRotation);
        Vector3 up = d.characterForwardObject.TransformDirection(h.holdableData.upRotation);
        if (h.GetComponentInChildren<RangeWeapon>(true) != null && d.inRange && d.targetMainRig != null)
            fwd = d.targetMainRig.position - hold;
        if (fwd.sqrMagnitude < 1e-6f) return;
        Quaternion pose = Quaternion.LookRotation(fwd, up);
        float angle = Quaternion.Angle(rb.rotation, pose);
        if (angle < 35f) rb.rotation = Quaternion.Slerp(rb.rotation, pose, 0.3f);
    }
}

/// <summary>The weapons a unit fights with.</summary>
public class WeaponHandler : MonoBehaviour
{
    public Weapon rightWeapon;
    public Weapon leftWeapon;
    internal DataHandler m_data;

    public void SetWeapon(Weapon weapon, HoldingHandler.HandType hand)
    {
        if (hand == HoldingHandler.HandType.rightHand) rightWeapon = weapon;
        else leftWeapon = weapon;
        if (weapon != null) weapon.connectedData = m_data;
    }
}

/// <summary>Moves a projectile: launch impulses, gravity, and hits along its path.</summary>
public class MoveTransform : MonoBehaviour
{
    public Vector3 velocity;
    /// <summary>Downward acceleration in m/s².</summary>
    public float gravity;
    /// <summary>Launch velocity in the projectile's own frame.</summary>
    public Vector3 selfImpulse = new Vector3(0f, 0f, 60f);
    /// <summary>Launch velocity in world space.</summary>
    public Vector3 worldImpulse;
    /// <summary>Seconds the projectile flies before it is gone.</summary>
    public float lifetime = 5f;
    internal float m_extraSpeed;
    internal float m_age;
    internal bool m_initialized;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (!m_initialized) Initialize();
    }

    /// <summary>Sets the launch velocity from the impulses and the projectile's turn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize()
    {
        m_initialized = true;
        Vector3 v = transform.rotation * selfImpulse + worldImpulse;
        if (m_extraSpeed > 0f && v.sqrMagnitude > 1e-6f) v += v.normalized * m_extraSpeed;
        velocity = v;
    }

    void FixedUpdate()
    {
        float dt = Time.deltaTime;
        m_age += dt;
        if (m_age > lifetime) { Destroy(gameObject); return; }
        velocity += Vector3.down * gravity * dt;
        Vector3 pos = transform.position;
        Vector3 step = velocity * dt;
        float len = step.magnitude;
        if (len < 1e-6f) return;
        ProjectileHit ph = GetComponent<ProjectileHit>();
        DataHandler owner = ph != null ? ph.m_owner : null;
        Vector3 from = pos;
        float left = len;
        for (int i = 0; i < 4 && left > 0f; i++)
        {
            RaycastHit hit;
            if (!Physics.Raycast(from, step, out hit, left, Physics.DefaultRaycastLayers & ~(1 << HoldingHandler.DroppedLayer), QueryTriggerInteraction.Ignore)) break;
            DataHandler hd = hit.collider != null ? hit.collider.GetComponentInParent<DataHandler>() : null;
            if (hd != null && hd == owner)
            {
                // passes its own shooter
                float skip = hit.distance + 0.05f;
                from += step.normalized * skip; left -= skip;
                continue;
            }
            if (hit.collider != null && hit.collider.GetComponentInParent<Holdable>() != null && hd == null)
            {
                float skip = hit.distance + 0.05f;
                from += step.normalized * skip; left -= skip;
                continue;
            }
            transform.position = hit.point;
            if (ph != null) ph.Hit(hit, hd, velocity);
            Destroy(gameObject);
            return;
        }
        transform.position = pos + step;
        if (velocity.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(velocity);
    }
}

/// <summary>What a projectile does where it hits.</summary>
public class ProjectileHit : MonoBehaviour
{
    public float damage = 30f;
    internal DataHandler m_owner;
    /// <summary>What it hit last (for the host): the unit's data, or null for the map.</summary>
    internal static readonly List<KeyValuePair<DataHandler, Vector3>> s_hits = new List<KeyValuePair<DataHandler, Vector3>>();

    internal void Hit(RaycastHit hit, DataHandler target, Vector3 velocity)
    {
        if (s_hits.Count > 1000) s_hits.RemoveRange(0, 500);
        s_hits.Add(new KeyValuePair<DataHandler, Vector3>(target, hit.point));
        if (target != null && !target.Dead && target.healthHandler != null)
            target.healthHandler.TakeDamage(damage, velocity, m_owner != null ? m_owner.unit : null, DamageType.Projectile);
    }
}

/// <summary>An explosion's damage.</summary>
public class Explosion : MonoBehaviour
{
    public float damage;
    public float radius = 2f;
}

/// <summary>Aims a projectile: the direction to the target with an upward part that grows with range.</summary>
public class Compensation : MonoBehaviour
{
    /// <summary>Range beyond which the compensation grows no more.</summary>
    public float clampDistance = 100f;
    /// <summary>Power the range is raised to.</summary>
    public float rangePow = 1f;
    /// <summary>Extra launch speed per unit of (range ^ rangePow).</summary>
    public float forwardCompensation;
    /// <summary>Upward aim per unit of (range ^ rangePow), in thousandths.</summary>
    public float upwardsRangeCompensation;

    /// <summary>The aim direction from here (the muzzle) to the target's rig.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetCompensation(Vector3 targetRigPosition)
    {
        Vector3 muzzle = transform.position;
        Vector3 to = targetRigPosition - muzzle;
        float dist = to.magnitude;
        if (dist < 1e-6f) return transform.forward;
        float up = Mathf.Pow(Mathf.Min(dist, clampDistance), rangePow) * upwardsRangeCompensation * 0.001f;
        return to / dist + Vector3.up * up;
    }

    internal float ExtraSpeed(Vector3 targetRigPosition)
    {
        if (forwardCompensation <= 0f) return 0f;
        float dist = Vector3.Distance(transform.position, targetRigPosition);
        return Mathf.Pow(Mathf.Clamp(dist, 0f, clampDistance), rangePow) * forwardCompensation;
    }
}
