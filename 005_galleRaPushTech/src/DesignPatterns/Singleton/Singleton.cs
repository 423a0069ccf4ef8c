/*
 * Provides one lazily created shared instance per derived type: the first read of Instance builds
 * it with new T(), and assigning Instance swaps in another object that later reads return.
 */
using System;

namespace DesignPatterns.Singleton
{

    public abstract class Singleton
    <T, TInterface>where T: TInterface,new() where TInterface : class
    {
        public static TInterface Instance
        {
            get { return _instance.Value; }
            set
            {
                // Wrapping the assigned value in a fresh Lazy lets any TInterface implementation
                // replace the default T.
                _instance = new Lazy<TInterface>(() => value);
            }
        }
        private static Lazy<TInterface> _instance =
             new Lazy<TInterface>(() => new T());
        protected Singleton()
        {

        }
    }

    [System.Diagnostics.DebuggerStepThrough()]
    public abstract class Singleton<T> where T : new()
    {
        public static T Instance
        {
            get { return _instance.Value; }
            set { 
                _instance = new Lazy<T>(() => value); }
        }


        private static Lazy<T> _instance =
            new Lazy<T>(() => new T());

        protected Singleton()
        {
        }
    }
}
