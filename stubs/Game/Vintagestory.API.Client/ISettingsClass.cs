// Plain stand-in for one kind of the game's client settings.
using System;

namespace Vintagestory.API.Client
{
    public interface ISettingsClass<T>
    {
        T Get(string key, T defaultValue = default);
        void AddWatcher(string key, Action<T> handler);
        T this[string key] { get; }
    }
}
