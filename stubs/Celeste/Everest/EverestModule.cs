/*
 * Stand-in for Everest's module base, settings base, manifest entry and setting attributes: the
 * loader creates the module and its settings and calls these; the menu reads the attributes.
 */
using System;

namespace Celeste.Mod;

public abstract class EverestModule {
    /// <summary>The manifest entry the module was loaded from (set by the loader).</summary>
    public EverestModuleMetadata Metadata { get; set; }

    /// <summary>The type the loader makes _Settings from; null for none.</summary>
    public virtual Type SettingsType => null;
    public virtual EverestModuleSettings _Settings { get; set; }

    public abstract void Load();
    public abstract void Unload();

    public virtual void OnInputInitialize() {
    }

    public virtual void OnInputDeregister() {
    }
}

public class EverestModuleSettings {
}

/// <summary>One entry of everest.yaml.</summary>
public class EverestModuleMetadata {
    public string Name { get; set; }
    public string Version { get; set; }
    public string DLL { get; set; }
}

/// <summary>The dialog key of the line shown under an option in the mod menu.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class SettingSubTextAttribute : Attribute {
    public string Description;

    public SettingSubTextAttribute(string description) {
        Description = description;
    }
}

/// <summary>The values an int option offers, min to max inclusive.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class SettingRangeAttribute : Attribute {
    public int Min, Max;

    public SettingRangeAttribute(int min, int max) {
        Min = min;
        Max = max;
    }
}
