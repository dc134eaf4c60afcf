using System;

namespace Belnolia.Api
{
    /// <summary>Marks the controllers that make up the API.</summary>
    public interface IApiInterface
    {
    }

    /// <summary>The API version a controller implements; also the version a request gets when its Accept header names none.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
    public class VersionAttribute : Attribute
    {
        public VersionAttribute(int major, int minor)
        {
            Version = new Version(major, minor);
        }

        public Version Version { get; private set; }
    }
}
