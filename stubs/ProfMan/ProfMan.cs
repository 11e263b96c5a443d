// Plain stand-in for the ProfMan COM library (profile management), which no registry serves. The
// engine reaches it only through COM activation by ProgID ("ProfMan.Profiles", "ProfMan.PropertyBag"),
// which Mono cannot do, so nothing here is ever created: the called members are declared, as the
// interfaces they are, so that the engine compiles.

namespace ProfMan
{
    public enum ServiceConfigureUIEnum
    {
        uiNever
    }

    /// <summary>The mail profiles, 1-based.</summary>
    public interface Profiles
    {
        int Count { get; }
        Profile this[int index] { get; }
        Profile DefaultProfile { get; }
        Profile Add(string profileName, bool option1 = false, bool option2 = false, int flags = 0);
    }

    public interface Profile
    {
        string Name { get; }
        bool Default { get; set; }
        ProfSect GlobalProfSect { get; }
        Services Services { get; }
        Profile Copy(string newProfileName);
        void Delete();
        ProfSect OpenProfileSection(string sectionId);
    }

    /// <summary>The message services of a profile, 1-based.</summary>
    public interface Services
    {
        int Count { get; }
        Service this[int index] { get; }
        Service Add(string serviceName, string displayName, bool option, int flags);
    }

    public interface Service
    {
        string ServiceName { get; }
        string DisplayName { get; }
        Providers Providers { get; }
        ProfSect ProfSect { get; }
        void Configure(ServiceConfigureUIEnum ui, int flags, PropertyBag properties);
    }

    /// <summary>The providers of a service, 1-based.</summary>
    public interface Providers
    {
        int Count { get; }
        Provider this[int index] { get; }
        void Delete(int index);
    }

    public interface IProvider
    {
        int ResourceType { get; }
        string ServiceName { get; }
        string DisplayName { get; }
        ProfSect ProfSect { get; }
    }

    public interface Provider : IProvider
    {
    }

    /// <summary>A profile section: MAPI properties by tag.</summary>
    public interface ProfSect
    {
        dynamic this[int propTag] { get; set; }
    }

    /// <summary>Properties handed to Service.Configure.</summary>
    public interface PropertyBag
    {
        void Add(int propTag, object value);
    }
}
