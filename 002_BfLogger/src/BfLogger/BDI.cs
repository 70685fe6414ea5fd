/*
 * Holds one process-wide Unity container behind a singleton with a private constructor; every
 * static helper forwards to that same container, so a type must be registered before Resolve asks
 * for it.
 */
using Unity;

namespace BfLogger
{
    public class BDI
    {
        private static BDI mSelf = new BDI();
        private BDI()
        {
        }
        /// <summary>
        /// Public, so callers can also configure the container directly instead of going through
        /// the static helpers.
        /// </summary>
        public UnityContainer mContainer = new UnityContainer();

        public static BDI GetInstance() { return mSelf; }
        public static TInterface Resolve<TInterface>() where TInterface : class { return GetInstance().mContainer.Resolve<TInterface>(); }
        public static void RegisterType<TInterface, TType>() where TInterface : class where TType : class, TInterface { GetInstance().mContainer.RegisterType<TInterface, TType>(); }
        public static bool IsRegistered(System.Type type) { return GetInstance().mContainer.IsRegistered(type); }
        public static bool IsRegistered<TInterface>() where TInterface : class { return GetInstance().mContainer.IsRegistered<TInterface>(); }
    }
}
