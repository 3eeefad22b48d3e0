/*
 * Stand-in for Monocle's Entity, Component, ComponentList and box colliders: position, tags,
 * components, and plain box collision against the other entities of its scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Monocle;

public class Entity {
    public Vector2 Position;
    public bool Active = true;
    public bool Visible = true;
    public bool Collidable = true;
    public int Tag;
    public int Depth;
    public Collider Collider;
    public Scene Scene { get; private set; }
    public ComponentList Components { get; }

    public Entity() : this(Vector2.Zero) {
    }

    public Entity(Vector2 position) {
        Position = position;
        Components = new ComponentList(this);
    }

    public float X { get => Position.X; set => Position.X = value; }
    public float Y { get => Position.Y; set => Position.Y = value; }
    public float Width => Collider?.Width ?? 0f;
    public float Height => Collider?.Height ?? 0f;
    public float Left => X + (Collider?.Left ?? 0f);
    public float Right => Left + Width;
    public float Top => Y + (Collider?.Top ?? 0f);
    public float Bottom => Top + Height;
    public float CenterX => Left + Width / 2f;
    public float CenterY => Top + Height / 2f;
    public Vector2 Center => new Vector2(CenterX, CenterY);
    public Vector2 BottomCenter => new Vector2(CenterX, Bottom);

    public virtual void Added(Scene scene) {
        Scene = scene;
        foreach (Component component in Components.ToArray())
            component.EntityAdded(scene);
    }

    public virtual void Removed(Scene scene) {
        foreach (Component component in Components.ToArray())
            component.EntityRemoved(scene);
        Scene = null;
    }

    /// <summary>The update loop's hook points around Update, named by the IL patch.</summary>
    public void _PreUpdate() {
    }

    public void _PostUpdate() {
    }

    public virtual void Update() {
        foreach (Component component in Components.ToArray())
            if (component.Active && component.Entity == this)
                component.Update();
    }

    public virtual void Render() {
        foreach (Component component in Components.ToArray())
            if (component.Visible)
                component.Render();
    }

    public void Add(Component component) => Components.Add(component);

    public void Remove(Component component) => Components.Remove(component);

    public T Get<T>() where T : Component {
        foreach (Component component in Components)
            if (component is T found)
                return found;
        return null;
    }

    public void RemoveSelf() => Scene?.Remove(this);

    public bool TagCheck(int tag) => (Tag & tag) != 0;

    /// <summary>The collider's box at a given position of the entity.</summary>
    public Rectangle BoxAt(Vector2 at) {
        if (Collider == null)
            return new Rectangle((int)Math.Floor(at.X), (int)Math.Floor(at.Y), 0, 0);
        return new Rectangle((int)Math.Floor(at.X + Collider.Left), (int)Math.Floor(at.Y + Collider.Top), (int)Collider.Width, (int)Collider.Height);
    }

    /// <summary>
    /// Boxes here are whole pixels: BoxAt floors the position and truncates the size, while
    /// Monocle's Hitbox compares float edges. An entity at X 0.6 with an 8-wide box spans 0 to 8
    /// here, not 0.6 to 8.6.
    /// </summary>
    public static bool Overlaps(Rectangle a, Rectangle b) =>
        a.Width > 0 && a.Height > 0 && b.Width > 0 && b.Height > 0 &&
        a.Left < b.Right && b.Left < a.Right && a.Top < b.Bottom && b.Top < a.Bottom;

    public bool CollideCheck(Entity other) => CollideCheck(other, Position);

    public bool CollideCheck(Entity other, Vector2 at) =>
        other != this && other.Collider != null && Collider != null && Overlaps(BoxAt(at), other.BoxAt(other.Position));

    public bool CollideCheck<T>() where T : Entity => CollideFirst<T>(Position) != null;

    public bool CollideCheck<T>(Vector2 at) where T : Entity => CollideFirst<T>(at) != null;

    public T CollideFirst<T>() where T : Entity => CollideFirst<T>(Position);

    public T CollideFirst<T>(Vector2 at) where T : Entity {
        if (Scene == null)
            return null;
        foreach (Entity entity in Scene.Tracker.GetEntities<T>())
            if (entity.Collidable && CollideCheck(entity, at))
                return (T)entity;
        return null;
    }

    public T CollideFirstOutside<T>(Vector2 at) where T : Entity {
        if (Scene == null)
            return null;
        foreach (Entity entity in Scene.Tracker.GetEntities<T>())
            if (entity.Collidable && !CollideCheck(entity, Position) && CollideCheck(entity, at))
                return (T)entity;
        return null;
    }
}

public class Component {
    public Entity Entity { get; private set; }
    public bool Active;
    public bool Visible;

    public Component(bool active, bool visible) {
        Active = active;
        Visible = visible;
    }

    public Scene Scene => Entity?.Scene;

    public virtual void Added(Entity entity) {
        Entity = entity;
        entity.Scene?.Tracker.ComponentsChanged();
    }

    public virtual void Removed(Entity entity) {
        Entity = null;
        entity.Scene?.Tracker.ComponentsChanged();
    }

    public virtual void EntityAdded(Scene scene) {
    }

    public virtual void EntityRemoved(Scene scene) {
    }

    public virtual void Update() {
    }

    public virtual void Render() {
    }

    public void RemoveSelf() => Entity?.Remove(this);
}

public class ComponentList : IEnumerable<Component> {
    readonly Entity entity;
    readonly List<Component> components = new List<Component>();

    public ComponentList(Entity entity) {
        this.entity = entity;
    }

    /// <summary>
    /// In this stub, adds and removes take effect at once, while Monocle's ComponentList defers
    /// them while the entity's components are updating.
    /// </summary>
    public void Add(Component component) {
        if (component.Entity != null || components.Contains(component))
            return;
        components.Add(component);
        component.Added(entity);
    }

    public void Remove(Component component) {
        if (components.Remove(component))
            component.Removed(entity);
    }

    public Component[] ToArray() => components.ToArray();

    public IEnumerator<Component> GetEnumerator() => components.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public abstract class Collider {
    public Vector2 Position;
    public abstract float Width { get; }
    public abstract float Height { get; }
    public float Left => Position.X;
    public float Top => Position.Y;
}

public class Hitbox : Collider {
    readonly float width, height;

    public Hitbox(float width, float height, float x = 0f, float y = 0f) {
        this.width = width;
        this.height = height;
        Position = new Vector2(x, y);
    }

    public override float Width => width;
    public override float Height => height;
}
