// Stands in for Visual Studio (the host): its automation (EnvDTE) and debugger (AD7) interfaces have
// hundreds of members, so each object is a plain class holding only what GalviVo calls, and a
// DispatchProxy forwards each call by name to it. A member the plain class lacks fails with E_NOTIMPL.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Microsoft.VisualStudio.StandIn
{
    public class Automation : DispatchProxy
    {
        private object _target;

        /// <summary>A proxy of <typeparamref name="T"/> over <paramref name="target"/>.</summary>
        public static T As<T>(object target) where T : class
        {
            T proxy = Create<T, Automation>();
            ((Automation)(object)proxy)._target = target;
            return proxy;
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
    public class AutomationList<T> : IEnumerable
    {
        internal readonly List<T> Items = new List<T>();

        public int Count => Items.Count;

        public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();

        public T Item(object index) => Items[(int)index - 1];
    }
}
