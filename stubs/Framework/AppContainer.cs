// Stand-in for the maker's framework (QuaveVio.Framework.Contracts): the application container and
// the application log contract. The container is Unity, filled from the <unity> section of the
// application's config file when it has one.
using System.Configuration;
using System.Diagnostics;
using Microsoft.Practices.Unity;
using Microsoft.Practices.Unity.Configuration;

namespace QuaveVio.Framework.Contracts
{
    public interface IAppLog
    {
        void LogInformation(string format, params object[] args);
        void LogWarning(string format, params object[] args);
        void LogError(string message);
        void LogError(System.Exception exception);
        void Log(string message, TraceEventType eventType, string[] categories);
    }

    public sealed class AppContainer
    {
        private static readonly AppContainer instance = new AppContainer();

        private AppContainer()
        {
            Dependencies = new UnityContainer();
            if (ConfigurationManager.GetSection("unity") != null)
                Dependencies.LoadConfiguration();
        }

        public static AppContainer Instance
        {
            get { return instance; }
        }

        public IUnityContainer Dependencies { get; private set; }
    }
}
