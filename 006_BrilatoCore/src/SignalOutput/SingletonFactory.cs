/*
 * Holds one lazily created instance per strategy type T, built on first access by invoking T's
 * parameterless constructor, even a private one.
 */
using System;
using System.Reflection;

namespace Brilato.Core.SignalOutput
{
    class SingletonFactory<T> where T : TubeContracts.Hardware.ISignalOutputStrategy
	{ 
        private static readonly Lazy<T> _instance = new Lazy<T>(CreateUsingReflection);
        public static T Instance { get { return _instance.Value; } }

        private static T CreateUsingReflection()
        {
            const BindingFlags nonPublic = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // GetConstructor returns null when T has no parameterless instance constructor, and
            // the first read of Instance then throws.
            return (T)typeof(T).GetConstructor(nonPublic, null, Type.EmptyTypes, null).Invoke(null);
        }
    }
}
