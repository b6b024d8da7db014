// Stand-in for MonoMod: DynamicData / DynData<T> read and write fields and properties by reflection,
// private ones too, and keep extra values per object for names it lacks; Hook registers a detour
// that Monocle's Sprite.Render goes through until it is disposed.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MonoMod.Utils
{
    public class DynamicData
    {
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        private static readonly ConditionalWeakTable<object, Dictionary<string, object>> extras = new ConditionalWeakTable<object, Dictionary<string, object>>();
        private readonly object target;

        public DynamicData(object target) { this.target = target; }

        public static DynamicData For(object target) => new DynamicData(target);

        public object this[string name]
        {
            get
            {
                MemberInfo member = Find(name);
                if (member is FieldInfo field) return field.GetValue(target);
                if (member is PropertyInfo property) return property.GetValue(target);
                return extras.GetOrCreateValue(target).TryGetValue(name, out object value) ? value : null;
            }
            set
            {
                MemberInfo member = Find(name);
                if (member is FieldInfo field) field.SetValue(target, value);
                else if (member is PropertyInfo property) property.SetValue(target, value);
                else extras.GetOrCreateValue(target)[name] = value;
            }
        }

        public T Get<T>(string name) => this[name] is T value ? value : default;

        public void Set(string name, object value) => this[name] = value;

        private MemberInfo Find(string name)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MemberInfo member = (MemberInfo) type.GetField(name, Members) ?? type.GetProperty(name, Members);
                if (member != null) return member;
            }
            return null;
        }
    }

    public class DynData<T> : DynamicData where T : class
    {
        public DynData(T target) : base(target) { }
    }
}

namespace MonoMod.RuntimeDetour
{
    public class Hook : IDisposable
    {
        internal static readonly List<Hook> Active = new List<Hook>();
        internal readonly MethodBase Method;
        internal readonly Delegate Target;

        /// <summary>
        /// The delegate is not checked against the method's signature here; MonoMod's Hook throws
        /// when they don't fit, while this one only fails when Sprite.Render casts it.
        /// </summary>
        public Hook(MethodBase from, Delegate to)
        {
            Method = from;
            Target = to;
            Active.Add(this);
        }

        public void Dispose() => Active.Remove(this);
    }
}

namespace MonoMod.Cil
{
    // draroNia only names this namespace.
    public class ILContext { }
}
