// Stand-in for SystemMonitoring.Common of the machine-wide change monitor (a host program that
// can't be had here): one shared instance per type.
namespace SystemMonitoring.Common
{
    public static class Singleton<T> where T : new()
    {
        public static T Instance { get; } = new T();
    }
}
