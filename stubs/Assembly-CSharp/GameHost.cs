// The host's side of the plain game stand-in (for building and testing the plug-in): lays out a battle,
// starts it, and sets what the player and the game would set (possessed unit, language, unit editor,
// mouse, clicks). Nothing in the game's own API; the plug-in never calls this class.
//
// Each Host.Step(dt) frame of the engine runs, in this order: Start of new behaviours (a new projectile's
// MoveTransform.Start); the fixed steps due, each with FixedUpdate of every behaviour (units move their
// bodies from the look direction and speed their UnitAPI last received, hands hold their weapons,
// projectiles fly and hit) and then the physics step; Update of every behaviour in creation order (the
// plug-in's Brain when it was made before the game's objects, then the game loop, which, while the battle
// is on and Time.deltaTime > 0, updates World.Active: PreUpdateBarrier, TeamSystem, FindEnemyTargetSystem,
// CalculateNavPathSystem, UnitMovementSystem, UnitAttackSystem; weapons count their cooldowns; damage over
// time burns); LateUpdate; OnGUI.
using System;
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components.Tags;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.GameState;
using Pathfinding;
using TFBGames;
using Unity.Entities;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>What a spawned unit fights with.</summary>
public enum UnitKind
{
    /// <summary>A sword: reach 1.5 m, 25 damage a second.</summary>
    Melee = 0,
    /// <summary>A rifle: range 30 m, a fast straight bullet of 35 damage every 2 s.</summary>
    Ranged = 1,
    /// <summary>A bow: range 25 m, an arcing arrow of 30 damage every 2.5 s.</summary>
    Archer = 2,
}

public static class GameHost
{
    /// <summary>Layer of the map's boxes (walls, houses); the layer sight and paths check.</summary>
    public const int MapLayer = 0;
    /// <summary>Layer of units and the weapons they hold.</summary>
    public const int UnitLayer = 8;
    /// <summary>Layer of dropped weapons.</summary>
    public const int DroppedLayer = HoldingHandler.DroppedLayer;
    public static int MapMask => 1 << MapLayer;

    /// <summary>The name of the unit kind whose moves the plug-in's mentor hands on.</summary>
    public const string TeacherName = "UNIT_SECRET_TEACHER";

    static readonly List<Unit> s_units = new List<Unit>();
    static GameObject s_loop;
    static Scene s_editorScene;
    static UnitEditorHandler s_editor;
    static int s_spawned;
    internal static int s_gameClicks;

    // ---- the battle ----

    /// <summary>The game's world (created by the first SpawnUnit, StartBattle or OpenUnitEditor).</summary>
    public static World World => World.Active;
    /// <summary>Every unit spawned since the last Clear, living and dead.</summary>
    public static IReadOnlyList<Unit> Units => s_units;
    public static bool BattleOn => ServiceLocator.GetService<GameStateManager>()?.GameState == GameState.BattleState;

    /// <summary>
    /// Starts the battle: the world's systems run from the next frame on. With navGraph, a grid graph of
    /// `size` metres a side (cells of nodeSize) is scanned around `center` over the map's boxes present now,
    /// so add the boxes first (or call RebuildNav). Also makes the camera and the pathfinder's seeker.
    /// </summary>
    public static void StartBattle(bool navGraph = true, float size = 100f, float nodeSize = 1f, Vector3 center = default(Vector3))
    {
        EnsureWorld();
        if (navGraph && AstarPath.active == null)
        {
            var go = new GameObject("A*");
            go.AddComponent<Seeker>();
            AstarPath a = go.AddComponent<AstarPath>();
            AstarPath.active = a;
            a.center = center;
            a.nodeSize = nodeSize;
            a.width = a.depth = Mathf.Max(2, Mathf.CeilToInt(size / nodeSize));
            a.obstacleMask = MapMask;
            a.Scan();
        }
        ServiceLocator.GetService<GameStateManager>().GameState = GameState.BattleState;
    }

    /// <summary>Ends the battle's AI (the world stays; units stand): the game's placement state.</summary>
    public static void StopBattle()
    {
        var gsm = ServiceLocator.GetService<GameStateManager>();
        if (gsm != null) gsm.GameState = GameState.PlacementState;
    }

    /// <summary>Scans the nav graph again (after boxes were added or removed).</summary>
    public static void RebuildNav() { if (AstarPath.active != null) AstarPath.active.Scan(); }

    /// <summary>A static box of the map (a wall, a house, a roof) on the map layer.</summary>
    public static GameObject AddBox(Vector3 center, Vector3 size, string name = "Wall")
    {
        var go = new GameObject(name);
        go.layer = MapLayer;
        go.transform.position = center;
        BoxCollider b = go.AddComponent<BoxCollider>();
        b.size = size;
        return go;
    }

    /// <summary>Spawns a unit of the team standing at the position (y is the ground under it), facing the map's centre.</summary>
    public static Unit SpawnUnit(Team team, Vector3 position, UnitKind kind = UnitKind.Melee, float health = 100f,
        string name = null, UnitBlueprint blueprint = null)
    {
        EnsureWorld();
        s_spawned++;
        string n = name ?? (team + " " + kind + " " + s_spawned);
        var root = new GameObject(n);
        root.layer = UnitLayer;
        root.transform.position = position;

        DataHandler d = root.AddComponent<DataHandler>();
        HealthHandler hh = root.AddComponent<HealthHandler>();
        HoldingHandler hold = root.AddComponent<HoldingHandler>();
        WeaponHandler wh = root.AddComponent<WeaponHandler>();
        UnitAPI api = root.AddComponent<UnitAPI>();
        GameObjectEntity goe = root.AddComponent<GameObjectEntity>();
        Unit u = root.AddComponent<Unit>();

        u.data = d; u.api = api; u.holdingHandler = hold; u.m_weaponHandler = wh;
        u.m_team = team;
        api.m_unit = u;
        d.unit = u; d.healthHandler = hh; d.weaponHandler = wh;
        d.health = d.maxHealth = health;
        hh.m_data = d; hold.m_data = d; wh.m_data = d;

        // the body
        GameObject hipGo = Child(root.transform, "Hip", new Vector3(0f, 0.9f, 0f));
        Rigidbody hip = hipGo.AddComponent<Rigidbody>();
        hip.mass = 20f; hip.freezeRotation = true;
        BoxCollider box = hipGo.AddComponent<BoxCollider>();
        box.size = new Vector3(0.5f, 1.8f, 0.4f);
        d.mainRig = d.hip = hip;
        d.torso = Part(d, hipGo.transform, "Torso", new Vector3(0f, 0.35f, 0f), 8f);
        d.head = Part(d, hipGo.transform, "Head", new Vector3(0f, 0.75f, 0f), 3f);
        d.rightArm = Part(d, hipGo.transform, "ArmRight", new Vector3(0.3f, 0.35f, 0f), 2f);
        d.rightHand = Part(d, hipGo.transform, "HandRight", new Vector3(0.3f, 0.05f, 0.25f), 1f);
        d.leftHand = Part(d, hipGo.transform, "HandLeft", new Vector3(-0.3f, 0.05f, 0.25f), 1f);
        d.legLeft = Part(d, hipGo.transform, "LegLeft", new Vector3(-0.12f, -0.45f, 0f), 4f);
        d.legRight = Part(d, hipGo.transform, "LegRight", new Vector3(0.12f, -0.45f, 0f), 4f);
        d.footLeft = Part(d, hipGo.transform, "FootLeft", new Vector3(-0.12f, -0.85f, 0.05f), 1f);
        d.footRight = Part(d, hipGo.transform, "FootRight", new Vector3(0.12f, -0.85f, 0.05f), 1f);
        d.characterForwardObject = Child(root.transform, "CharacterForward", hipGo.transform.localPosition).transform;
        d.groundedMovementDirectionObject = Child(root.transform, "MovementDirection", hipGo.transform.localPosition).transform;
        Vector3 face = -position; face.y = 0f;
        d.m_yaw = face.sqrMagnitude > 0.01f ? Quaternion.LookRotation(face.normalized) : Quaternion.identity;
        hip.rotation = d.m_yaw;
        d.characterForwardObject.rotation = d.groundedMovementDirectionObject.rotation = d.m_yaw;
        d.GroundY = position.y;

        // the weapon
        Arm(u, kind);

        // what kind of unit it is
        if (blueprint == null)
        {
            blueprint = ScriptableObject.CreateInstance<UnitBlueprint>();
            blueprint.name = "UNIT_" + kind.ToString().ToUpperInvariant();
            blueprint.Entity.Name = blueprint.name;
            blueprint.cost = kind == UnitKind.Melee ? 100 : 150;
        }
        u.unitBlueprint = blueprint;

        // the entity
        EntityManager em = World.Active.GetExistingManager<EntityManager>();
        Entity e = em.CreateEntity();
        em.AddComponentData(e, new UnitTag());
        em.AddComponentData(e, new HasTargetTag { Target = Entity.Null });
        em.AddComponentData(e, new IsTarget { Targetee = Entity.Null });
        em.AddComponentData(e, new EnemyLeastWeightTargeting());
        goe.Entity = e;
        World.Active.GetExistingManager<TeamSystem>().Register(u, e);
        s_units.Add(u);
        return u;
    }

    /// <summary>Spawns a unit of team 0 or 1, melee or ranged (a rifle).</summary>
    public static Unit SpawnUnit(int team, Vector3 position, bool ranged, float health = 100f, string name = null) =>
        SpawnUnit((Team)team, position, ranged ? UnitKind.Ranged : UnitKind.Melee, health, name);

    static GameObject Child(Transform parent, string name, Vector3 local)
    {
        var go = new GameObject(name);
        go.layer = UnitLayer;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        return go;
    }

    static Transform Part(DataHandler d, Transform hip, string name, Vector3 local, float mass)
    {
        GameObject go = Child(hip, name, local);
        Rigidbody r = go.AddComponent<Rigidbody>();
        r.mass = mass; r.useGravity = false; r.freezeRotation = true;
        d.m_parts.Add(new KeyValuePair<Rigidbody, Vector3>(r, local));
        return go.transform;
    }

    static void Arm(Unit u, UnitKind kind)
    {
        DataHandler d = u.data;
        string wname = kind == UnitKind.Melee ? "Sword" : kind == UnitKind.Ranged ? "Rifle" : "Bow";
        GameObject wgo = Child(u.transform, wname, Vector3.zero);
        wgo.transform.position = d.torso.TransformPoint(new HoldableData().relativePosition);
        wgo.transform.rotation = d.m_yaw;
        Rigidbody rb = wgo.AddComponent<Rigidbody>();
        rb.mass = 2f; rb.useGravity = false; rb.angularDrag = 2f;
        BoxCollider col = wgo.AddComponent<BoxCollider>();
        // lengths of such weapons: a longsword 1.25 m, a rifle 1.4 m, a bow 1.6 m
        float length = kind == UnitKind.Melee ? 1.25f : kind == UnitKind.Ranged ? 1.4f : 1.6f;
        col.size = new Vector3(0.08f, 0.08f, length);
        Holdable h = wgo.AddComponent<Holdable>();
        h.rig = rb;
        h.pidData = new PidData { rig = rb };
        Weapon w;
        if (kind == UnitKind.Melee)
        {
            w = wgo.AddComponent<Weapon>();
            w.maxRange = 1.5f; w.internalCooldown = 1f;
            Child(wgo.transform, "Blade", new Vector3(0f, 0f, 0.3f)).AddComponent<CollisionWeapon>().damage = 25f;
            u.m_AttackDistance = 1.5f; u.m_PreferedDistance = 0.8f; u.m_walkSpeed = 3.5f;
        }
        else
        {
            RangeWeapon rw = wgo.AddComponent<RangeWeapon>();
            w = rw;
            bool bow = kind == UnitKind.Archer;
            rw.maxRange = bow ? 25f : 30f;
            rw.internalCooldown = bow ? 2.5f : 2f;
            Transform muzzle = Child(wgo.transform, "Muzzle", new Vector3(0f, 0f, length * 0.5f + 0.05f)).transform;
            Child(wgo.transform, "Grip", new Vector3(0f, -0.05f, 0.2f)).AddComponent<HandLeft>();
            rw.Setup(Projectile(bow), muzzle);
            u.m_AttackDistance = rw.maxRange; u.m_PreferedDistance = rw.maxRange * 0.8f; u.m_walkSpeed = 3f;
            u.m_ranged = true;
        }
        w.internalCounter = w.internalCooldown;
        w.connectedData = d;
        foreach (CollisionWeapon cw in wgo.GetComponentsInChildren<CollisionWeapon>(true)) cw.Owner = d;
        u.holdingHandler.GrabObject(h, wgo.GetComponentInChildren<HandLeft>(true) != null, true, null);
        u.WeaponHandler.SetWeapon(w, HoldingHandler.HandType.rightHand);
    }

    /// <summary>An inactive projectile that a ranged weapon copies for each shot.</summary>
    static GameObject Projectile(bool arrow)
    {
        var go = new GameObject(arrow ? "Arrow" : "Bullet");
        go.SetActive(false);
        go.layer = 2;
        MoveTransform mt = go.AddComponent<MoveTransform>();
        ProjectileHit ph = go.AddComponent<ProjectileHit>();
        Compensation c = go.AddComponent<Compensation>();
        go.AddComponent<TeamHolder>();
        if (arrow)
        {
            mt.selfImpulse = new Vector3(0f, 0f, 30f); mt.gravity = 9.81f; mt.lifetime = 6f;
            ph.damage = 30f;
            // about the flat-ground launch angle for this speed: g / (2 v^2) per metre, in thousandths
            c.clampDistance = 60f; c.rangePow = 1f; c.upwardsRangeCompensation = 9.81f / (2f * 30f * 30f) * 1000f;
        }
        else
        {
            mt.selfImpulse = new Vector3(0f, 0f, 80f); mt.gravity = 0f; mt.lifetime = 2f;
            ph.damage = 35f;
            c.clampDistance = 100f; c.rangePow = 1f; c.upwardsRangeCompensation = 0f;
        }
        return go;
    }

    // ---- what happens to units ----

    public static void Damage(Unit u, float damage, Unit by = null) => u.data.healthHandler.TakeDamage(damage, Vector3.zero, by);
    public static void Kill(Unit u) => u.data.healthHandler.Die(null);
    /// <summary>The unit lets go of what it holds (the weapon falls; Holdable.WasDropped runs).</summary>
    public static void DropWeapon(Unit u) => u.holdingHandler.LetGoOfAll();
    /// <summary>Sets the unit on fire: a DamageOverTimeEffect named "Fire" on it.</summary>
    public static DamageOverTimeEffect SetOnFire(Unit u, float damagePerSecond = 10f, float duration = 4f)
    {
        GameObject go = Child(u.transform, "Fire", Vector3.zero);
        DamageOverTimeEffect e = go.AddComponent<DamageOverTimeEffect>();
        e.damagePerSecond = damagePerSecond; e.duration = duration;
        e.color = new UnitColorInstance { colorName = "Fire", color = new Color(1f, 0.45f, 0.05f, 1f) };
        return e;
    }

    /// <summary>The unit sits on a mount (Unit.IsRider): a cavalryman.</summary>
    public static void Mount(Unit u) => u.IsRider = true;

    /// <summary>The unit's entity.</summary>
    public static Entity EntityOf(Unit u) => u != null && u.GetComponent<GameObjectEntity>() != null ? u.GetComponent<GameObjectEntity>().Entity : Entity.Null;

    /// <summary>The unit its HasTargetTag points at now (null for none).</summary>
    public static Unit TargetOf(Unit u)
    {
        World w = World.Active;
        if (w == null || u == null) return null;
        EntityManager em = w.GetExistingManager<EntityManager>();
        Entity e = EntityOf(u);
        if (!em.HasComponent<HasTargetTag>(e)) return null;
        return w.GetExistingManager<TeamSystem>().UnitOf(em.GetComponentData<HasTargetTag>(e).Target);
    }

    /// <summary>Attacks the unit's weapon has made.</summary>
    public static int Attacks(Unit u) => u.WeaponHandler != null && u.WeaponHandler.rightWeapon != null ? u.WeaponHandler.rightWeapon.m_attacks : 0;
    /// <summary>Where projectiles hit, and which unit (null: the map), oldest first.</summary>
    public static IReadOnlyList<KeyValuePair<DataHandler, Vector3>> ProjectileHits => ProjectileHit.s_hits;
    /// <summary>Paths the game's nav system asked for.</summary>
    public static int PathRequests => World.Active?.GetExistingManager<CalculateNavPathSystem>()?.m_requests ?? 0;

    // ---- what the player sets ----

    /// <summary>The player takes over the unit (null: lets go); the game's AI then leaves it alone.</summary>
    public static void Possess(Unit u)
    {
        foreach (Unit o in s_units) if (o != null && o.api != null) { o.api.m_possessed = false; o.m_playerMove = Vector3.zero; }
        if (u != null && u.api != null) u.api.m_possessed = true;
    }

    /// <summary>The possessed unit walks this way (world, flat; zero stops it).</summary>
    public static void PlayerMove(Vector3 direction)
    {
        foreach (Unit o in s_units) if (o != null && o.api != null && o.api.IsPossessed) o.m_playerMove = direction;
    }

    /// <summary>The possessed unit attacks where it faces (its weapon's cooldown permitting). True when it attacked.</summary>
    public static bool PlayerAttack()
    {
        foreach (Unit o in s_units)
        {
            if (o == null || o.api == null || !o.api.IsPossessed || o.dead) continue;
            Weapon w = o.WeaponHandler != null ? o.WeaponHandler.rightWeapon : null;
            if (w == null || w.IsOnCooldown()) return false;
            DataHandler d = o.data;
            Vector3 at = d.mainRig.position + d.characterForwardObject.forward * Mathf.Max(2f, w.maxRange);
            w.Attack(at, d.targetMainRig, d.targetData);
            return true;
        }
        return false;
    }

    /// <summary>The game's language (what the Localizer shows).</summary>
    public static void SetLanguage(Localizer.Language language) => Localizer.language = language;

    /// <summary>Moves the mouse by this much in the next frame (MouseLook turns the camera).</summary>
    public static void MoveMouse(Vector2 delta) => MouseLook.s_delta += delta;

    /// <summary>Left clicks the game took (made while CursorController.IsPointerOverGameObject was false).</summary>
    public static int GameClicks => s_gameClicks;

    /// <summary>The main camera (made by the first SpawnUnit, StartBattle or OpenUnitEditor).</summary>
    public static Camera Camera => MainCam.instance != null ? MainCam.instance.m_camera : null;

    /// <summary>
    /// Opens the unit editor in a scene of its own (UnitEditorHandler.Instance); with a mannequin, a unit
    /// standing in the editor's scene (it is in the team system's list like any unit).
    /// </summary>
    public static UnitEditorHandler OpenUnitEditor(bool withMannequin = true)
    {
        EnsureWorld();
        if (s_editor != null) return s_editor;
        s_editorScene = Host.NewScene("UnitEditor");
        var go = new GameObject("UnitEditor");
        Host.SetScene(go, s_editorScene);
        s_editor = go.AddComponent<UnitEditorHandler>();
        if (withMannequin)
        {
            Unit m = SpawnUnit(Team.Red, new Vector3(0f, 0f, 500f), UnitKind.Melee, 100f, "Mannequin");
            Host.SetScene(m.gameObject, s_editorScene);
        }
        return s_editor;
    }

    /// <summary>Closes the unit editor: its scene's objects go (mannequins included).</summary>
    public static void CloseUnitEditor()
    {
        if (s_editor == null) return;
        foreach (Unit u in s_units.ToArray())
            if (u != null && u.gameObject.scene == s_editorScene)
            {
                s_units.Remove(u);
                var w = World.Active;
                if (w != null)
                {
                    var ts = w.GetExistingManager<TeamSystem>();
                    ts.m_units.Remove(u);
                    ts.m_byEntity.Remove(EntityOf(u));
                    w.GetExistingManager<EntityManager>().DestroyEntity(EntityOf(u));
                }
                UnityEngine.Object.Destroy(u.gameObject);
            }
        UnityEngine.Object.Destroy(s_editor.gameObject);
        s_editor = null;
    }

    /// <summary>
    /// Clears everything for the next test: every object (Host.Reset), the worlds, the pathfinder, the
    /// services, the language, the editor, the counters.
    /// </summary>
    public static void Clear()
    {
        Host.Reset();
        World.DisposeAllWorlds();
        AstarPath.active = null;
        MainCam.instance = null;
        Localizer.language = Localizer.Language.English;
        ServiceLocator.Clear();
        DM.ContentDatabase.Clear();
        ProjectileHit.s_hits.Clear();
        MouseLook.s_delta = Vector2.zero;
        s_units.Clear();
        Unit.s_live.Clear();
        s_loop = null;
        s_editor = null;
        s_editorScene = default(Scene);
        s_spawned = 0;
        s_gameClicks = 0;
    }

    /// <summary>Adds a unit kind to the game's content database (moves: objects spawned as its children).</summary>
    public static UnitBlueprint AddBlueprint(string name, int cost, params GameObject[] moves)
    {
        UnitBlueprint bp = ScriptableObject.CreateInstance<UnitBlueprint>();
        bp.name = name; bp.Entity.Name = name; bp.cost = cost;
        bp.objectsToSpawnAsChildren = moves ?? new GameObject[0];
        DM.ContentDatabase.Instance().m_blueprints.Add(bp);
        return bp;
    }

    /// <summary>The teacher's kind (TeacherName) with three inactive move objects: a dodge, a parry and a block.</summary>
    public static UnitBlueprint AddTeacher()
    {
        GameObject Move(string n)
        {
            var g = new GameObject(n);
            g.SetActive(false);
            return g;
        }
        GameObject dodge = Move("Dodge");
        dodge.AddComponent<DodgeMove>().forceMultiplier = 1f;
        ConditionalEvent ce = dodge.AddComponent<ConditionalEvent>();
        ce.events.Add(new ConditionalEventInstance
        {
            conditions = new List<EventCondition>
            {
                new EventCondition { conditionType = EventCondition.ConditionType.value, value = 10f },
                new EventCondition { conditionType = EventCondition.ConditionType.fallingTime, value = 0.5f },
            }
        });
        GameObject parry = Move("Parry");
        parry.AddComponent<Parry>().parryPower = 1f;
        GameObject block = Move("Block");
        BlockMove bm = block.AddComponent<BlockMove>();
        bm.blockPower = 1f; bm.blockAngle = 60f;
        return AddBlueprint(TeacherName, 500, dodge, parry, block);
    }

    // ---- the world ----

    /// <summary>Makes World.Active with the game's systems, the game loop, the state manager and the camera, if not there.</summary>
    internal static void EnsureWorld()
    {
        if (World.Active == null || !World.Active.IsCreated)
        {
            var w = new World("Battle");
            w.CreateManager<EntityManager>();
            w.CreateManager<EzECS.Barriers.PreUpdateBarrier>();
            w.CreateManager<TeamSystem>();
            w.CreateManager<FindEnemyTargetSystem>();
            w.CreateManager<CalculateNavPathSystem>();
            w.CreateManager<UnitMovementSystem>();
            w.CreateManager<UnitAttackSystem>();
            World.Active = w;
        }
        if (ServiceLocator.GetService<GameStateManager>() == null) ServiceLocator.AddService(new GameStateManager());
        if (s_loop == null)
        {
            s_loop = new GameObject("Game");
            s_loop.AddComponent<GameLoop>();
        }
        if (MainCam.instance == null)
        {
            var cam = new GameObject("Main Camera");
            cam.tag = "MainCamera";
            cam.transform.position = new Vector3(0f, 15f, -25f);
            cam.transform.rotation = Quaternion.LookRotation(-cam.transform.position);
            Camera c = cam.AddComponent<Camera>();
            cam.AddComponent<MouseLook>();
            cam.AddComponent<CameraMovement>();
            MainCam mc = cam.AddComponent<MainCam>();
            mc.m_camera = c;
            MainCam.instance = mc;
        }
    }
}

/// <summary>The game's frame: the world's systems while the battle is on and time goes, and the clicks the game takes.</summary>
internal class GameLoop : MonoBehaviour
{
    void Update()
    {
        if (Input.GetMouseButtonDown(0) && !CursorController.IsPointerOverGameObject()) GameHost.s_gameClicks++;
        // the systems run while the battle is on and game time goes (not while Time.timeScale is 0)
        World w = World.Active;
        if (w != null && w.IsCreated && GameHost.BattleOn && Time.deltaTime > 0f) w.Update();
    }
}
