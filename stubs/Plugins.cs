// Stand-in for the host application's plug-in API and its service registry.
using System;
using System.Collections.Generic;

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }

    public interface IServiceRegistry
    {
        void RegisterInstance<T>(T instance);
    }

    public class ServiceRegistry : IServiceRegistry
    {
        private readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        public void RegisterInstance<T>(T instance)
        {
            instances[typeof(T)] = instance;
        }

        public T Resolve<T>()
        {
            return (T)instances[typeof(T)];
        }
    }
}
