/*
 * Stand-in for Everest's mod options menu: one item per public settings property, with its label
 * and subtext through Dialog, the values it offers and a way to choose one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Celeste.Mod;

public class ModMenu {
    public class Item {
        readonly EverestModuleSettings settings;
        public readonly PropertyInfo Property;
        public string Label;
        /// <summary>The line under the option, null when it has none.</summary>
        public string Subtext;
        public object[] Values;

        public Item(EverestModuleSettings settings, PropertyInfo property) {
            this.settings = settings;
            Property = property;
        }

        public object Value => Property.GetValue(settings);

        /// <summary>Chooses one of Values.</summary>
        public void Set(object value) {
            if (!Values.Contains(value))
                throw new ArgumentException($"{Property.Name} does not offer {value}", nameof(value));
            Property.SetValue(settings, value);
        }
    }

    /// <summary>
    /// Returns plain items that can be read and set directly: Everest instead builds TextMenu
    /// entries from the settings properties.
    /// </summary>
    public static List<Item> Items(EverestModule module) {
        string mod = (module.Metadata?.Name ?? module.GetType().Name).ToLowerInvariant();
        var items = new List<Item>();
        foreach (PropertyInfo property in module.SettingsType.GetProperties(BindingFlags.Public | BindingFlags.Instance)) {
            if (!property.CanRead || !property.CanWrite)
                continue;
            string label = $"modoptions_{mod}_{property.Name.ToLowerInvariant()}";
            string sub = property.GetCustomAttribute<SettingSubTextAttribute>()?.Description;
            items.Add(new Item(module._Settings, property) {
                Label = Dialog.Has(label) ? Dialog.Clean(label) : property.Name,
                Subtext = sub == null ? null : Dialog.Has(sub) ? Dialog.Clean(sub) : sub,
                Values = ValuesOf(property),
            });
        }
        return items;
    }

    static object[] ValuesOf(PropertyInfo property) {
        Type type = property.PropertyType;
        if (type == typeof(bool))
            return new object[] { false, true };
        if (type.IsEnum)
            return Enum.GetValues(type).Cast<object>().ToArray();
        if (type == typeof(int) && property.GetCustomAttribute<SettingRangeAttribute>() is { } range)
            return Enumerable.Range(range.Min, range.Max - range.Min + 1).Cast<object>().ToArray();
        throw new NotSupportedException($"No menu item for {property.Name} of type {type.Name}");
    }
}
