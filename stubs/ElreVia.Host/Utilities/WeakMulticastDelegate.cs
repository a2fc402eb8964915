// Stand-in for the IDE host framework: a multicast delegate that holds its handlers' targets weakly.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PELTELOR.ElreVia.Utilities
{
    public class WeakMulticastDelegate
    {
        readonly List<KeyValuePair<WeakReference, MethodInfo>> _handlers = new List<KeyValuePair<WeakReference, MethodInfo>>();

        /// <summary>Adds each handler of the delegate unless it is already there.</summary>
        public static WeakMulticastDelegate CombineUnique(WeakMulticastDelegate weak, Delegate d)
        {
            if (d == null) return weak;
            weak = weak ?? new WeakMulticastDelegate();
            foreach (var h in d.GetInvocationList())
                if (!weak._handlers.Any(p => p.Value == h.Method && p.Key.Target == h.Target))
                    weak._handlers.Add(new KeyValuePair<WeakReference, MethodInfo>(new WeakReference(h.Target), h.Method));
            return weak;
        }

        public static WeakMulticastDelegate Remove(WeakMulticastDelegate weak, Delegate d)
        {
            if (weak == null || d == null) return weak;
            foreach (var h in d.GetInvocationList())
                weak._handlers.RemoveAll(p => p.Value == h.Method && p.Key.Target == h.Target);
            return weak._handlers.Count == 0 ? null : weak;
        }

        /// <summary>Calls the handlers whose targets are still alive; the others are dropped.</summary>
        public void Invoke(params object[] args)
        {
            _handlers.RemoveAll(p => !p.Value.IsStatic && !p.Key.IsAlive);
            foreach (var p in _handlers.ToList())
            {
                try { p.Value.Invoke(p.Value.IsStatic ? null : p.Key.Target, args); }
                catch (TargetInvocationException ex) { throw ex.InnerException; }
            }
        }
    }
}
