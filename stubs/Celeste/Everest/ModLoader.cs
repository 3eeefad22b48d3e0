/*
 * Stand-in for Everest's loader: reads a mod root's everest.yaml, loads the DLL it names, creates
 * the module and its settings, loads Dialog/English.txt, then calls Load and OnInputInitialize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using YamlDotNet.Serialization;

namespace Celeste.Mod;

public static class ModLoader {
    /// <summary>Loads the first code mod listed in root/everest.yaml and returns its module.</summary>
    public static EverestModule Load(string root) {
        var deserializer = new DeserializerBuilder().IgnoreUnmatchedProperties().Build();
        var entries = deserializer.Deserialize<List<EverestModuleMetadata>>(File.ReadAllText(Path.Combine(root, "everest.yaml")));
        EverestModuleMetadata meta = entries.First(e => !string.IsNullOrEmpty(e.DLL));

        Assembly assembly = LoadAssembly(Path.Combine(root, meta.DLL));
        Type type = assembly.GetTypes().First(t => t.IsSubclassOf(typeof(EverestModule)) && !t.IsAbstract);
        var module = (EverestModule) Activator.CreateInstance(type);
        module.Metadata = meta;
        if (module.SettingsType != null)
            module._Settings = (EverestModuleSettings) Activator.CreateInstance(module.SettingsType);

        string dialog = Path.Combine(root, "Dialog", "English.txt");
        if (File.Exists(dialog))
            Dialog.Load(dialog);

        module.Load();
        Input.Initialize();
        module.OnInputInitialize();
        return module;
    }

    public static void Unload(EverestModule module) {
        module.Unload();
    }

    /// <summary>
    /// A manifest whose DLL file is missing is refused; an assembly of the same name already in the
    /// process is used, so statics are shared.
    /// </summary>
    static Assembly LoadAssembly(string path) {
        if (!File.Exists(path))
            throw new FileNotFoundException("everest.yaml names a DLL that is not there", path);
        string name = Path.GetFileNameWithoutExtension(path);
        Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
        return loaded ?? Assembly.LoadFrom(Path.GetFullPath(path));
    }
}
