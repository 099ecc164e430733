// A plain stand-in of the game's unit effects and special moves, for building and testing the plug-in:
// burning and other damage over time, the components that pass effects on (projectile hits, explosions,
// spawned objects), and the moves and conditions a unit kind can carry. Only the members the plug-in uses;
// the damage over time really runs.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>An effect on a unit.</summary>
public class UnitEffectBase : MonoBehaviour
{
}

/// <summary>A named colour of an effect.</summary>
public class UnitColorInstance
{
    public string colorName = "";
    public Color color = Color.white;
}

/// <summary>Damage every second for a while (fire, poison, ...), on the unit it is a child of.</summary>
public class DamageOverTimeEffect : UnitEffectBase
{
    public UnitColorInstance color = new UnitColorInstance();
    public float damagePerSecond = 10f;
    public float duration = 4f;
    private float currentTime;
    private bool effectDone;

    void Update()
    {
        if (effectDone) return;
        float dt = Time.deltaTime;
        currentTime += dt;
        DataHandler d = GetComponentInParent<DataHandler>();
        if (d != null && !d.Dead && d.healthHandler != null)
            d.healthHandler.TakeDamage(damagePerSecond * dt, Vector3.zero, null, DamageType.Fire);
        if (currentTime >= duration) effectDone = true;
    }
}

/// <summary>Spawns an object.</summary>
public class SpawnObject : MonoBehaviour
{
    public GameObject objectToSpawn;
}

/// <summary>Adds an effect to the unit it touches.</summary>
public class AddObjectEffect : MonoBehaviour
{
    public UnitEffectBase EffectPrefab;
}

/// <summary>A projectile hit that adds an effect to the unit it hits.</summary>
public class ProjectileHitAddEffect : MonoBehaviour
{
    public UnitEffectBase EffectPrefab;
}

/// <summary>A projectile hit that adds an effect sized by the hit.</summary>
public class ProjectileHitAddEffectWithSize : MonoBehaviour
{
    public UnitEffectBase EffectPrefab;
}

/// <summary>A projectile hit that spawns an object where it hits.</summary>
public class ProjectileHitSpawn : MonoBehaviour
{
    public SpawnObject objectToSpawn;
}

/// <summary>An explosion that adds an effect to the units it reaches.</summary>
public class ExplosionAddEffect : MonoBehaviour
{
    public UnitEffectBase EffectPrefab;
}

/// <summary>An explosion that leaves an object on the units it reaches.</summary>
public class ExplosionSpawnObject : MonoBehaviour
{
    public GameObject objectToSpawnAsChild;
}

/// <summary>A shield's wobble (a unit carrying one holds a shield).</summary>
public class ShieldWobble : MonoBehaviour
{
}

/// <summary>A condition that lets a conditional event fire.</summary>
public class EventCondition
{
    public enum ConditionType { value = 0, fallingTime = 1, healing = 2, distance = 3, random = 4 }
    public ConditionType conditionType;
    public float value;
}

/// <summary>One event of a ConditionalEvent and its conditions.</summary>
public class ConditionalEventInstance
{
    public List<EventCondition> conditions = new List<EventCondition>();
}

/// <summary>Fires events of a move when its conditions hold.</summary>
public class ConditionalEvent : MonoBehaviour
{
    public List<ConditionalEventInstance> events = new List<ConditionalEventInstance>();
}

/// <summary>A dodge move.</summary>
public class DodgeMove : MonoBehaviour
{
    public float forceMultiplier = 1f;
}

/// <summary>A parry move.</summary>
public class Parry : MonoBehaviour
{
    public float parryPower = 1f;
}

/// <summary>A block move.</summary>
public class BlockMove : MonoBehaviour
{
    public float blockPower = 1f;
    public float blockAngle = 60f;
}
