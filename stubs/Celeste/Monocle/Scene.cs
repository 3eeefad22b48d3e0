/*
 * Stand-in for Monocle's Scene, EntityList and Tracker: entities join and leave at UpdateLists,
 * the tracker keeps every entity under its own type and each base type in the order they came, and
 * EntityList.Update runs each active entity through a short instruction list that the IL hook on
 * EntityList.Update may rewrite.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using Mono.Cecil.Cil;
using MonoMod.Cil;

namespace Monocle;

public class Scene {
    public float TimeActive;
    public bool Paused;
    public EntityList Entities { get; }
    public Tracker Tracker { get; } = new Tracker();

    public Scene() {
        Entities = new EntityList(this);
    }

    public void Add(Entity entity) => Entities.Add(entity);

    public void Remove(Entity entity) => Entities.Remove(entity);

    public virtual void BeforeUpdate() => Entities.UpdateLists();

    public virtual void Update() {
        if (!Paused) {
            TimeActive += Engine.DeltaTime;
            Entities.Update();
        }
    }

    public virtual void AfterUpdate() => Entities.UpdateLists();

    public virtual void Render() => Entities.Render();

    public bool CollideCheck<T>(Rectangle rect) where T : Entity => CollideFirst<T>(rect) != null;

    public T CollideFirst<T>(Rectangle rect) where T : Entity {
        foreach (Entity entity in Tracker.GetEntities<T>())
            if (entity.Collidable && entity.Collider != null && Entity.Overlaps(rect, entity.BoxAt(entity.Position)))
                return (T)entity;
        return null;
    }
}

public class EntityList : IEnumerable<Entity> {
    readonly Scene scene;
    readonly List<Entity> entities = new List<Entity>();
    readonly List<Entity> adding = new List<Entity>();
    readonly List<Entity> removing = new List<Entity>();

    public EntityList(Scene scene) {
        this.scene = scene;
    }

    public void Add(Entity entity) {
        removing.Remove(entity);
        if (!adding.Contains(entity) && !entities.Contains(entity))
            adding.Add(entity);
    }

    public void Remove(Entity entity) {
        adding.Remove(entity);
        if (!removing.Contains(entity) && entities.Contains(entity))
            removing.Add(entity);
    }

    /// <summary>
    /// Monocle's UpdateLists also calls Awake on newly added entities; this stub has no Awake step,
    /// so entities only get Added and Removed.
    /// </summary>
    public void UpdateLists() {
        while (adding.Count > 0 || removing.Count > 0) {
            Entity[] added = adding.ToArray();
            adding.Clear();
            foreach (Entity entity in added) {
                entities.Add(entity);
                scene.Tracker.EntityAdded(entity);
                entity.Added(scene);
            }
            Entity[] removed = removing.ToArray();
            removing.Clear();
            foreach (Entity entity in removed) {
                entities.Remove(entity);
                scene.Tracker.EntityRemoved(entity);
                entity.Removed(scene);
            }
        }
    }

    static readonly MethodInfo preUpdate = typeof(Entity).GetMethod(nameof(Entity._PreUpdate));
    static readonly MethodInfo update = typeof(Entity).GetMethod(nameof(Entity.Update));
    static readonly MethodInfo postUpdate = typeof(Entity).GetMethod(nameof(Entity._PostUpdate));

    /// <summary>The body each entity runs through: load it, then the three calls.</summary>
    static List<Instruction> Body() => new List<Instruction> {
        new Instruction(OpCodes.Ldloc, null), new Instruction(OpCodes.Call, preUpdate),
        new Instruction(OpCodes.Ldloc, null), new Instruction(OpCodes.Callvirt, update),
        new Instruction(OpCodes.Ldloc, null), new Instruction(OpCodes.Call, postUpdate),
    };

    static List<Instruction> patched;
    static int patchedVersion = -1;

    static List<Instruction> Instructions() {
        if (patchedVersion != IL.Monocle.EntityList.Version) {
            ILContext context = new ILContext(Body());
            foreach (ILContext.Manipulator manipulator in IL.Monocle.EntityList.Manipulators())
                manipulator(context);
            patched = context.Instrs;
            patchedVersion = IL.Monocle.EntityList.Version;
        }
        return patched;
    }

    public void Update() {
        List<Instruction> body = Instructions();
        Stack<object> stack = new Stack<object>();
        foreach (Entity entity in entities.ToArray()) {
            if (!entity.Active || entity.Scene != scene)
                continue;
            stack.Clear();
            foreach (Instruction instruction in body)
                Run(instruction, entity, stack);
        }
    }

    /// <summary>
    /// Only Ldloc, Dup and calls whose operand is a delegate or MethodInfo do anything here. Any
    /// other instruction a hook inserts is skipped without notice, and call results are dropped
    /// rather than pushed, unlike real IL in Monocle's EntityList.Update.
    /// </summary>
    static void Run(Instruction instruction, Entity entity, Stack<object> stack) {
        if (instruction.OpCode == OpCodes.Ldloc)
            stack.Push(entity);
        else if (instruction.OpCode == OpCodes.Dup)
            stack.Push(stack.Peek());
        else if (instruction.Operand is Action<Entity> action)
            action((Entity)stack.Pop());
        else if (instruction.Operand is Delegate other)
            other.DynamicInvoke(stack.Pop());
        else if (instruction.Operand is MethodInfo method) {
            Entity target = (Entity)stack.Pop();
            if (method == preUpdate)
                target._PreUpdate();
            else if (method == update)
                target.Update();
            else if (method == postUpdate)
                target._PostUpdate();
            else
                method.Invoke(target, null);
        }
    }

    public void Render() {
        List<Entity> order = new List<Entity>(entities);
        order.Sort((a, b) => b.Depth.CompareTo(a.Depth));
        foreach (Entity entity in order)
            if (entity.Visible)
                entity.Render();
    }

    public IEnumerator<Entity> GetEnumerator() => entities.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Tracker {
    public Dictionary<Type, List<Entity>> Entities { get; } = new Dictionary<Type, List<Entity>>();
    readonly List<Entity> all = new List<Entity>();
    Dictionary<Type, List<Component>> components;

    static IEnumerable<Type> Kinds(Type type) {
        for (; type != null && type != typeof(object); type = type.BaseType)
            yield return type;
    }

    internal void EntityAdded(Entity entity) {
        all.Add(entity);
        foreach (Type kind in Kinds(entity.GetType())) {
            if (!Entities.TryGetValue(kind, out List<Entity> list))
                Entities[kind] = list = new List<Entity>();
            list.Add(entity);
        }
        components = null;
    }

    internal void EntityRemoved(Entity entity) {
        all.Remove(entity);
        foreach (Type kind in Kinds(entity.GetType()))
            if (Entities.TryGetValue(kind, out List<Entity> list))
                list.Remove(entity);
        components = null;
    }

    internal void ComponentsChanged() => components = null;

    public T GetEntity<T>() where T : Entity =>
        Entities.TryGetValue(typeof(T), out List<Entity> list) && list.Count > 0 ? (T)list[0] : null;

    /// <summary>
    /// Monocle's Tracker throws for a type not marked Tracked and hands back its live list. This
    /// stub tracks every type and returns a copy, so changing the result leaves the tracker
    /// untouched.
    /// </summary>
    public List<Entity> GetEntities<T>() where T : Entity =>
        Entities.TryGetValue(typeof(T), out List<Entity> list) ? new List<Entity>(list) : new List<Entity>();

    public List<Component> GetComponents<T>() where T : Component {
        if (components == null) {
            components = new Dictionary<Type, List<Component>>();
            foreach (Entity entity in all)
                foreach (Component component in entity.Components)
                    foreach (Type kind in Kinds(component.GetType())) {
                        if (!components.TryGetValue(kind, out List<Component> list))
                            components[kind] = list = new List<Component>();
                        list.Add(component);
                    }
        }
        return components.TryGetValue(typeof(T), out List<Component> found) ? new List<Component>(found) : new List<Component>();
    }
}
