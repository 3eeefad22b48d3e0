/*
 * Stand-in for the parts of MonoMod and Mono.Cecil that the mod calls: an ILContext over the
 * stand-in's own instruction lists, an ILCursor that finds and inserts instructions, and a Hook
 * that reroutes a method the stand-in routes (the getter of Player.CameraTarget) until disposed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Mono.Cecil.Cil;

namespace Mono.Cecil.Cil {
    public readonly struct OpCode : IEquatable<OpCode> {
        public readonly string Name;

        public OpCode(string name) {
            Name = name;
        }

        public bool Equals(OpCode other) => Name == other.Name;
        public override bool Equals(object obj) => obj is OpCode other && Equals(other);
        public override int GetHashCode() => Name?.GetHashCode() ?? 0;
        public static bool operator ==(OpCode a, OpCode b) => a.Equals(b);
        public static bool operator !=(OpCode a, OpCode b) => !a.Equals(b);
        public override string ToString() => Name;
    }

    public static class OpCodes {
        public static readonly OpCode Ldloc = new OpCode("ldloc");
        public static readonly OpCode Dup = new OpCode("dup");
        public static readonly OpCode Call = new OpCode("call");
        public static readonly OpCode Callvirt = new OpCode("callvirt");
    }

    public class Instruction {
        public OpCode OpCode;
        public object Operand;

        public Instruction(OpCode opCode, object operand) {
            OpCode = opCode;
            Operand = operand;
        }

        public override string ToString() => Operand is MethodInfo method ? $"{OpCode} {method.DeclaringType?.Name}::{method.Name}" : $"{OpCode} {Operand}";
    }
}

namespace MonoMod.Cil {
    public class ILContext {
        public delegate void Manipulator(ILContext il);

        public List<Instruction> Instrs { get; }

        public ILContext(List<Instruction> instrs) {
            Instrs = instrs;
        }
    }

    public class ILCursor {
        public ILContext Context { get; }
        public int Index;

        public ILCursor(ILContext context) {
            Context = context;
        }

        /// <summary>Moves in front of the next run of instructions that the predicates match in turn.</summary>
        public bool TryGotoNext(params Func<Instruction, bool>[] predicates) {
            List<Instruction> instrs = Context.Instrs;
            for (int at = Index; at + predicates.Length <= instrs.Count; at++) {
                bool all = true;
                for (int i = 0; i < predicates.Length && all; i++)
                    all = predicates[i](instrs[at + i]);
                if (all) {
                    Index = at;
                    return true;
                }
            }
            return false;
        }

        public ILCursor Emit(OpCode opCode) {
            Context.Instrs.Insert(Index++, new Instruction(opCode, null));
            return this;
        }

        public int EmitDelegate<T>(T action) where T : Delegate {
            Context.Instrs.Insert(Index++, new Instruction(OpCodes.Call, action));
            return Index - 1;
        }
    }

    public static class ILPatternMatchingExt {
        public static bool MatchCallOrCallvirt<T>(this Instruction instr, string name) =>
            (instr.OpCode == OpCodes.Call || instr.OpCode == OpCodes.Callvirt)
            && instr.Operand is MethodBase method && method.DeclaringType == typeof(T) && method.Name == name;
    }
}

namespace MonoMod.Utils {
    /// <summary>Namespace the mod imports; nothing in it is called.</summary>
    internal static class Nothing {
    }
}

namespace MonoMod.RuntimeDetour {
    public class Hook : IDisposable {
        static readonly List<Hook> live = new List<Hook>();

        public MethodBase From { get; }
        public MethodInfo To { get; }

        public Hook(MethodBase from, MethodInfo to) {
            From = from;
            To = to;
            live.Add(this);
        }

        public void Dispose() => live.Remove(this);

        /// <summary>
        /// Called by a routed method: runs the hooks on it, newest outermost, each given the next
        /// one in as orig, the method's own body innermost.
        /// </summary>
        public static TResult Route<TSelf, TResult>(MethodBase from, TSelf self, Func<TSelf, TResult> body) {
            Func<TSelf, TResult> next = body;
            foreach (Hook hook in live.ToArray())
                if (hook.From == from) {
                    Func<TSelf, TResult> inner = next;
                    MethodInfo to = hook.To;
                    next = s => (TResult)to.Invoke(null, new object[] { inner, s });
                }
            return next(self);
        }
    }
}

namespace FMOD.Studio {
    /// <summary>What Audio.Play hands back; the mod ignores it.</summary>
    public class EventInstance {
    }
}

namespace IL.Monocle {
    public static class EntityList {
        static readonly List<MonoMod.Cil.ILContext.Manipulator> manipulators = new List<MonoMod.Cil.ILContext.Manipulator>();

        /// <summary>Changes whenever a manipulator comes or goes, so the list is built again.</summary>
        internal static int Version { get; private set; }

        public static event MonoMod.Cil.ILContext.Manipulator Update {
            add { manipulators.Add(value); Version++; }
            remove { if (manipulators.Remove(value)) Version++; }
        }

        internal static MonoMod.Cil.ILContext.Manipulator[] Manipulators() => manipulators.ToArray();
    }
}
