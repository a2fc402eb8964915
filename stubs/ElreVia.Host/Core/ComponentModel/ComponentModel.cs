// Stand-in for the IDE host framework: dependency injection. InjectDependencies fills a component's
// properties marked with the Inject* attributes with providers that resolve the instance when read.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.Core.ComponentModel
{
    public interface IDependencyInjectable
    {
        void InjectionComplete();
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class InjectSingleInstanceAttribute : Attribute
    {
        public bool Shared { get; set; }
        public bool Optional { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class InjectAnyInstanceAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class InjectActiveProfileAttribute : Attribute
    {
    }

    public interface ISharedSingleInstanceProvider<T>
    {
        T Value { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class InjectMultipleInstancesAttribute : Attribute
    {
        public bool Optional { get; set; }
    }

    public interface ISingleInstanceProvider<T>
    {
        T Create();
    }

    public interface IMultipleInstancesProvider<T>
    {
        IEnumerable<T> Create();
    }

    public interface IAnyInstanceProvider<T>
    {
        T Create(Guid typeGuid);
    }

    public interface IProfileInformation
    {
        string ProfileName { get; }
    }

    public class ComponentModel
    {
        public static ComponentModel Singleton { get; } = new ComponentModel();

        public void InjectDependencies(IDependencyInjectable component, Type type)
        {
            foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var t = property.PropertyType;
                object value = null;
                if (property.IsDefined(typeof(InjectSingleInstanceAttribute)) && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ISingleInstanceProvider<>))
                    value = Activator.CreateInstance(typeof(CreatingProvider<>).MakeGenericType(t.GetGenericArguments()));
                else if (property.IsDefined(typeof(InjectSingleInstanceAttribute)))
                    value = Activator.CreateInstance(typeof(SingleInstanceProvider<>).MakeGenericType(t.GetGenericArguments()));
                else if (property.IsDefined(typeof(InjectMultipleInstancesAttribute)))
                    value = Activator.CreateInstance(typeof(CreatingProvider<>).MakeGenericType(t.GetGenericArguments()));
                else if (property.IsDefined(typeof(InjectAnyInstanceAttribute)))
                    value = Activator.CreateInstance(typeof(AnyInstanceProvider<>).MakeGenericType(t.GetGenericArguments()));
                else if (property.IsDefined(typeof(InjectActiveProfileAttribute)))
                    value = new ProfileInformation();
                if (value != null)
                    property.SetValue(component, value);
            }
            component.InjectionComplete();
        }

        /// <summary>The system instance registered for T, else one that implements T (the engine's message service among them).</summary>
        class SingleInstanceProvider<T> : ISharedSingleInstanceProvider<T>
        {
            public T Value => (T)(SystemInstances.Get(typeof(T).FullName)
                ?? SystemInstances.All.OfType<T>().Cast<object>().FirstOrDefault()
                ?? (SystemInstances.MessageService is T service ? (object)service : null));
        }

        /// <summary>New instances of the active classes that implement T (the first one, or all of them).</summary>
        class CreatingProvider<T> : ISingleInstanceProvider<T>, IMultipleInstancesProvider<T>
        {
            T ISingleInstanceProvider<T>.Create() => ComponentManager.Singleton.CreateInstances<T>().FirstOrDefault();
            IEnumerable<T> IMultipleInstancesProvider<T>.Create() => ComponentManager.Singleton.CreateInstances<T>().ToList();
        }

        class AnyInstanceProvider<T> : IAnyInstanceProvider<T>
        {
            public T Create(Guid typeGuid) => ComponentManager.Singleton.CreateInstance<T>(typeGuid);
        }

        class ProfileInformation : IProfileInformation
        {
            public string ProfileName => ComponentManager.Singleton.ActiveProfileName;
        }
    }
}
