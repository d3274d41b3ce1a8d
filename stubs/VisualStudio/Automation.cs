// Stands in for Visual Studio (the host): its automation (EnvDTE) and debugger (AD7) interfaces have
// hundreds of members, so each object is a plain class holding only what GalviVo calls, and a
// DispatchProxy forwards each call by name to it. A member the plain class lacks fails with E_NOTIMPL.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Microsoft.VisualStudio.StandIn
{
    public class Automation : DispatchProxy
    {
        private static readonly ConditionalWeakTable<object, Dictionary<Type, object>> Proxies = new ConditionalWeakTable<object, Dictionary<Type, object>>();

        private object _target;

        /// <summary>The one proxy of <typeparamref name="T"/> over <paramref name="target"/> (null stays null).</summary>
        public static T As<T>(object target) where T : class
        {
            if (target == null) return null;
            var byType = Proxies.GetOrCreateValue(target);
            lock (byType)
            {
                if (!byType.TryGetValue(typeof(T), out object proxy))
                {
                    byType[typeof(T)] = proxy = Create<T, Automation>();
                    ((Automation)proxy)._target = target;
                }
                return (T)proxy;
            }
        }

        /// <summary>The plain object behind a proxy.</summary>
        internal static T TargetOf<T>(object proxy) where T : class => (proxy as Automation)?._target as T;

        protected override object Invoke(MethodInfo method, object[] args)
        {
            var target = _target.GetType().GetMethods().FirstOrDefault(m => m.Name == method.Name && m.GetParameters().Length == args.Length)
                ?? throw new COMException($"The Visual Studio stand-in does not hold {method.DeclaringType.Name}.{method.Name}.", unchecked((int)0x80004001));
            try
            {
                return target.Invoke(_target, args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }

    /// <summary>A 1-based automation collection of proxies.</summary>
    public class AutomationList<T> : IEnumerable where T : class
    {
        internal readonly List<T> Items = new List<T>();

        public int Count { get { lock (Items) return Items.Count; } }

        public IEnumerator GetEnumerator() { lock (Items) return Items.ToList().GetEnumerator(); }

        public T Item(object index)
        {
            lock (Items)
            {
                return (index is int i ? (i >= 1 && i <= Items.Count ? Items[i - 1] : null) : Items.FirstOrDefault(item => Equals(typeof(T).GetProperty("Name")?.GetValue(item), index)))
                    ?? throw new ArgumentException($"no item {index}", nameof(index));
            }
        }
    }
}
