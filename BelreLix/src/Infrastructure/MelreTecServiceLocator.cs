using CommonServiceLocator;
using Unity;

namespace MelreTec.Infrastructure
{
    /// <summary>
    /// The program's one service locator. It is made on first use over a new UnityContainer and
    /// set as CommonServiceLocator's provider, so ServiceLocator.Current answers from the same
    /// container that the bootstrapper fills and that Caliburn's IoC asks through it.
    /// </summary>
    public static class MelreTecServiceLocator
    {
        public static IServiceLocator Current { get; } = CreateLocator();

        private static IServiceLocator CreateLocator()
        {
            var locator = new UnityServiceLocator(new UnityContainer());
            ServiceLocator.SetLocatorProvider(() => locator);
            return locator;
        }
    }
}
