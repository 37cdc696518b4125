using AdventureMMO.Protocol;

namespace AdventureMMO.Net;

// Every method defaults to an empty implementation, so a listener only
// overrides the events it cares about.
public interface ISessionListener
{
    /// <summary>
    /// Default interface methods need C# 8 or later. A class that implements this interface must be
    /// cast to ISessionListener before these defaults can be called.
    /// </summary>
    public void OnStatus(string text) { }

    public void OnLoggedIn(string email) { }

    public void OnCharacterNeeded() { }

    public void OnCharacterRefused(string reason) { }

    public void OnEnterWorld(EnterWorld enter) { }

    public void OnWorldMessage(IMessage message) { }

    public void OnLoginFailed(string reason) { }

    public void OnDisconnected(string reason) { }

    public void OnClientOutdated() { }
}
