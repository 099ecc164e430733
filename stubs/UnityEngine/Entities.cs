// A plain stand-in of the engine's entity system (Unity.Entities), for building and testing the plug-in:
// worlds that hold managers and systems, entities with component data kept in dictionaries, command
// buffers that a barrier system plays back. Only what the game stand-in and the plug-in use.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Entities
{
    /// <summary>Marks a struct as component data of an entity.</summary>
    public interface IComponentData { }

    /// <summary>An entity: an index and a version. Entity.Null is the one that never exists.</summary>
    public struct Entity : IEquatable<Entity>
    {
        public int Index;
        public int Version;

        public static Entity Null => default(Entity);

        public static bool operator ==(Entity a, Entity b) => a.Index == b.Index && a.Version == b.Version;
        public static bool operator !=(Entity a, Entity b) => !(a == b);
        public bool Equals(Entity other) => this == other;
        public override bool Equals(object obj) => obj is Entity e && this == e;
        public override int GetHashCode() => Index * 397 ^ Version;
        public override string ToString() => "Entity(" + Index + ":" + Version + ")";
    }

    /// <summary>Anything a World holds: the entity manager and the systems.</summary>
    public abstract class ScriptBehaviourManager
    {
        internal World m_world;
        /// <summary>The world that created this manager.</summary>
        public World World => m_world;
        /// <summary>Called once when the world creates the manager.</summary>
        protected virtual void OnCreateManager() { }
        /// <summary>Called when the world is disposed.</summary>
        protected virtual void OnDestroyManager() { }
        internal void Create() => OnCreateManager();
        internal void DestroyManager() => OnDestroyManager();
        /// <summary>One update of the manager (systems run OnUpdate).</summary>
        public virtual void Update() { }
    }

    /// <summary>Holds the entities and their component data.</summary>
    public class EntityManager : ScriptBehaviourManager
    {
        int m_nextIndex = 1;
        readonly Dictionary<int, int> m_versions = new Dictionary<int, int>();           // live entities: index -> version
        readonly Dictionary<Type, Dictionary<Entity, object>> m_data = new Dictionary<Type, Dictionary<Entity, object>>();

        public Entity CreateEntity()
        {
            var e = new Entity { Index = m_nextIndex++, Version = 1 };
            m_versions[e.Index] = e.Version;
            return e;
        }

        public bool Exists(Entity entity) =>
            entity != Entity.Null && m_versions.TryGetValue(entity.Index, out int v) && v == entity.Version;

        public void DestroyEntity(Entity entity)
        {
            if (!Exists(entity)) return;
            m_versions.Remove(entity.Index);
            foreach (var d in m_data.Values) d.Remove(entity);
        }

        public bool HasComponent<T>(Entity entity) =>
            Exists(entity) && m_data.TryGetValue(typeof(T), out var d) && d.ContainsKey(entity);

        public T GetComponentData<T>(Entity entity) where T : struct
        {
            if (!HasComponent<T>(entity)) throw new ArgumentException(entity + " has no " + typeof(T).Name);
            return (T)m_data[typeof(T)][entity];
        }

        public void SetComponentData<T>(Entity entity, T componentData) where T : struct
        {
            if (!HasComponent<T>(entity)) throw new ArgumentException(entity + " has no " + typeof(T).Name);
            m_data[typeof(T)][entity] = componentData;
        }

        public void AddComponentData<T>(Entity entity, T componentData) where T : struct => Put(typeof(T), entity, componentData);

        public void RemoveComponent<T>(Entity entity) => Remove(typeof(T), entity);

        internal void Put(Type t, Entity entity, object value)
        {
            if (!Exists(entity)) throw new ArgumentException(entity + " does not exist");
            if (!m_data.TryGetValue(t, out var d)) m_data[t] = d = new Dictionary<Entity, object>();
            d[entity] = value;
        }

        internal void Remove(Type t, Entity entity)
        {
            if (m_data.TryGetValue(t, out var d)) d.Remove(entity);
        }

        internal bool Has(Type t, Entity entity) => Exists(entity) && m_data.TryGetValue(t, out var d) && d.ContainsKey(entity);
    }

    /// <summary>Changes to entities, recorded now and made when Playback runs.</summary>
    public class EntityCommandBuffer
    {
        enum Op { Set, Add, Remove }
        struct Command { public Op op; public Entity entity; public Type type; public object value; }
        readonly List<Command> m_commands = new List<Command>();

        public int Count => m_commands.Count;

        /// <summary>Sets the entity's component of this type when played back (an entity without one is skipped).</summary>
        public void SetComponent<T>(Entity e, T component) where T : struct =>
            m_commands.Add(new Command { op = Op.Set, entity = e, type = typeof(T), value = component });

        public void AddComponent<T>(Entity e, T component) where T : struct =>
            m_commands.Add(new Command { op = Op.Add, entity = e, type = typeof(T), value = component });

        public void RemoveComponent<T>(Entity e) =>
            m_commands.Add(new Command { op = Op.Remove, entity = e, type = typeof(T) });

        /// <summary>Makes the recorded changes, in order, and empties the buffer.</summary>
        public void Playback(EntityManager mgr)
        {
            foreach (Command c in m_commands)
            {
                if (!mgr.Exists(c.entity)) continue;
                switch (c.op)
                {
                    case Op.Set: if (mgr.Has(c.type, c.entity)) mgr.Put(c.type, c.entity, c.value); break;
                    case Op.Add: mgr.Put(c.type, c.entity, c.value); break;
                    case Op.Remove: mgr.Remove(c.type, c.entity); break;
                }
            }
            m_commands.Clear();
        }
    }

    /// <summary>A system base: the world and its entity manager.</summary>
    public abstract class ComponentSystemBase : ScriptBehaviourManager
    {
        /// <summary>Systems that are not enabled skip their updates.</summary>
        public bool Enabled { get; set; } = true;
        protected EntityManager EntityManager => World != null ? World.GetExistingManager<EntityManager>() : null;
    }

    /// <summary>A system whose Update runs OnUpdate.</summary>
    public abstract class ComponentSystem : ComponentSystemBase
    {
        protected abstract void OnUpdate();
        public override void Update() { if (Enabled) OnUpdate(); }
    }

    /// <summary>A system that hands out command buffers and plays them back on its next update.</summary>
    public abstract class BarrierSystem : ComponentSystem
    {
        readonly List<EntityCommandBuffer> m_pending = new List<EntityCommandBuffer>();

        public EntityCommandBuffer CreateCommandBuffer()
        {
            var b = new EntityCommandBuffer();
            m_pending.Add(b);
            return b;
        }

        /// <summary>Buffers created and not yet played back.</summary>
        public int PendingBuffers => m_pending.Count;

        protected override void OnUpdate()
        {
            EntityManager em = EntityManager;
            var now = m_pending.ToArray();
            m_pending.Clear();
            foreach (EntityCommandBuffer b in now) b.Playback(em);
        }
    }

    /// <summary>A world: its entity manager and its systems, updated in the order they were created.</summary>
    public class World : IDisposable
    {
        /// <summary>The world the game runs in (null outside a battle).</summary>
        public static World Active { get; set; }

        static readonly List<World> s_all = new List<World>();
        public static IReadOnlyList<World> AllWorlds => s_all;

        readonly List<ScriptBehaviourManager> m_managers = new List<ScriptBehaviourManager>();

        public string Name { get; }
        public bool IsCreated { get; private set; }

        public World(string name)
        {
            Name = name;
            IsCreated = true;
            s_all.Add(this);
        }

        public IEnumerable<ScriptBehaviourManager> BehaviourManagers => m_managers;

        public T GetExistingManager<T>() where T : ScriptBehaviourManager
        {
            foreach (ScriptBehaviourManager m in m_managers) if (m is T t) return t;
            return null;
        }

        public ScriptBehaviourManager GetExistingManager(Type type)
        {
            foreach (ScriptBehaviourManager m in m_managers) if (type.IsInstanceOfType(m)) return m;
            return null;
        }

        public T CreateManager<T>() where T : ScriptBehaviourManager, new()
        {
            var m = new T();
            m.m_world = this;
            m_managers.Add(m);
            m.Create();
            return m;
        }

        public T GetOrCreateManager<T>() where T : ScriptBehaviourManager, new() =>
            GetExistingManager<T>() ?? CreateManager<T>();

        /// <summary>Updates every system once, in creation order (the entity manager itself does nothing).</summary>
        public void Update()
        {
            foreach (ScriptBehaviourManager m in m_managers.ToArray())
                if (!(m is EntityManager)) m.Update();
        }

        public void Dispose()
        {
            if (!IsCreated) return;
            IsCreated = false;
            foreach (ScriptBehaviourManager m in m_managers) m.DestroyManager();
            m_managers.Clear();
            s_all.Remove(this);
            if (Active == this) Active = null;
        }

        /// <summary>Disposes every world.</summary>
        public static void DisposeAllWorlds()
        {
            foreach (World w in s_all.ToArray()) w.Dispose();
            Active = null;
        }
    }

    /// <summary>Links a GameObject to its entity in the active world.</summary>
    public class GameObjectEntity : MonoBehaviour
    {
        public Entity Entity { get; set; }
    }
}
